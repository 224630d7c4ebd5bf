/*
 * Builds a voxel design from a box-shaped region whose cells are appended one per call in linear
 * order, each as excluded, empty, or filled with a content key, RGBA colour and quarter-turn yaw.
 * Filled cells are stored sparsely with their linear index and a palette slot assigned in
 * first-use order, while empty and excluded cells are single bits in ulong arrays. Complete
 * requires exactly Volume appends, freezes these stores into read-only views exposed through the
 * Completed properties, and hands the builder to the VoxelDesignDocument constructor. After
 * Complete or Cancel the builder is closed, and any further append, Complete or Cancel throws.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Core.Authoring;

public sealed class VoxelDesignDocumentBuilder
{
    /// <summary>
    /// Maps each distinct key to its slot, so a key used by many cells is validated and stored
    /// once; _keys holds the same keys in slot order for lookup by slot.
    /// </summary>
    private readonly Dictionary<ContentKey, ushort> _palette = new();
    private readonly List<ContentKey> _keys = new();
    /// <summary>
    /// Holds only filled cells, in append order; its capacity is Volume because at most every cell
    /// can be filled.
    /// </summary>
    private PagedBuffer<StoredCell> _cells;
    /// <summary>
    /// One bit per linear cell index; (Volume + 63) / 64 rounds up, so Volume 100 gives 2 words.
    /// </summary>
    private ulong[] _empty;
    private ulong[] _excluded;
    /// <summary>
    /// Kept separately so Complete can reject an all-excluded design without scanning the bits.
    /// </summary>
    private int _excludedCount;
    private bool _closed;

    internal bool Completed { get; private set; }
    internal string Name { get; }
    internal string Category { get; }
    internal VoxelDesignPoint Origin { get; }
    internal VoxelDesignPoint Size { get; }
    internal VoxelDesignPoint Pivot { get; }
    internal IReadOnlyList<ContentKey> Packs { get; }
    internal IReadOnlyList<ContentKey> CompletedPalette { get; private set; }
    internal IReadOnlyList<VoxelDesignCell> CompletedCells { get; private set; }
    internal IReadOnlyList<bool> CompletedEmpty { get; private set; }
    internal IReadOnlyList<bool> CompletedIncluded { get; private set; }
    internal bool HasExcludedCells => _excludedCount != 0;

    public VoxelDesignDocumentBuilder(
        string name,
        string category,
        VoxelDesignPoint origin,
        VoxelDesignPoint size,
        VoxelDesignPoint pivot,
        IReadOnlyList<ContentKey> requiredPacks)
    {
        VoxelDesignDocument.ValidateText(name, 256, nameof(name));
        VoxelDesignDocument.ValidateText(category, 64, nameof(category));
        Volume = VoxelDesignDocument.ValidateBounds(origin, size, pivot);
        Packs = Array.AsReadOnly(VoxelDesignDocument.CopyKeys(requiredPacks, 256, "required packs"));
        Name = name;
        Category = category;
        Origin = origin;
        Size = size;
        Pivot = pivot;
        _cells = new PagedBuffer<StoredCell>(Volume);
        _empty = new ulong[(Volume + 63) / 64];
        _excluded = new ulong[(Volume + 63) / 64];
    }

    public int Count { get; private set; }
    public int Volume { get; }

    public void AppendExcluded()
    {
        EnsureAppend();
        // Count >> 6 picks the word and Count & 63 the bit within it; for Count 70 that is word 1,
        // bit 6.
        _excluded[Count >> 6] |= 1UL << (Count & 63);
        _excludedCount++;
        Count++;
    }

    public void AppendEmpty()
    {
        EnsureAppend();
        _empty[Count >> 6] |= 1UL << (Count & 63);
        Count++;
    }

    public void AppendCell(ContentKey key, byte r, byte g, byte b, byte a, byte yaw)
    {
        EnsureAppend();
        // Checked before the palette lookup, so a rejected yaw never adds a key.
        if (yaw > 3) throw VoxelDesignDocument.Failure("Yaw must be a quarter-turn value from 0 to 3.");
        // Key validation runs only the first time a key is seen; repeated keys go straight to
        // their existing slot.
        if (!_palette.TryGetValue(key, out var slot))
        {
            if (!key.IsValid) throw VoxelDesignDocument.Failure("Invalid stable voxel key.");
            VoxelDesignDocument.ValidateText(key.Value, 256, "voxel key");
            // The check runs before adding, so slots 0 through 4095 are possible, all within
            // ushort range.
            if (_palette.Count == 4096) throw VoxelDesignDocument.Failure("Stable palette exceeds design limit.");
            slot = (ushort)_keys.Count;
            _palette.Add(key, slot);
            _keys.Add(key);
        }
        // Filled cells are sparse, so their region position cannot be inferred from buffer order
        // and the current Count is stored as their linear index.
        _cells.Add(new StoredCell(Count, slot, r, g, b, a, yaw));
        Count++;
    }

    public VoxelDesignDocument Complete()
    {
        EnsureOpen();
        // A partially appended region fails here rather than producing a document with missing
        // cells.
        if (Count != Volume) throw new InvalidOperationException("Every region cell must be appended before completion.");
        if (_excludedCount == Volume) throw VoxelDesignDocument.Failure("Design must include at least one cell.");
        var storedKeys = _keys.ToArray();
        // The sorted copy becomes the published palette, while FrozenCells keeps the slot-order
        // array because stored slots index into it; sorting that array instead would pair cells
        // with the wrong keys.
        var sortedKeys = (ContentKey[])storedKeys.Clone();
        Array.Sort(sortedKeys);
        CompletedPalette = Array.AsReadOnly(sortedKeys);
        CompletedCells = new FrozenCells(_cells.Seal(), storedKeys, Size);
        CompletedEmpty = new FrozenEmpty(_empty, Volume);
        // Without exclusions, the inverted bit view is not needed and AllIncluded is used in its
        // place.
        CompletedIncluded = HasExcludedCells
            ? new FrozenEmpty(_excluded, Volume, invert: true)
            : VoxelDesignDocument.AllIncluded(Volume);
        // Clearing is harmless to the frozen views, since storedKeys was copied out with ToArray.
        _palette.Clear();
        _keys.Clear();
        Completed = true;
        _closed = true;
        return new VoxelDesignDocument(this);
    }

    public void Cancel()
    {
        EnsureOpen();
        _closed = true;
        // Releases the per-cell stores; Completed stays false, distinguishing a cancelled builder
        // from a completed one.
        _cells = null;
        _empty = null;
        _excluded = null;
        _palette.Clear();
        _keys.Clear();
    }

    private void EnsureOpen()
    {
        if (_closed) throw new InvalidOperationException("Document builder is closed.");
    }

    private void EnsureAppend()
    {
        EnsureOpen();
        // Because every append checks here first, Count can never exceed Volume.
        if (Count == Volume) throw new InvalidOperationException("Document region is full.");
    }

    /// <summary>
    /// Read-only bool view over a bit array; with invert set it reports the opposite of each bit,
    /// turning the excluded bits into an included list.
    /// </summary>
    private sealed class FrozenEmpty : IReadOnlyList<bool>
    {
        private readonly ulong[] _bits;
        private readonly bool _invert;
        public FrozenEmpty(ulong[] bits, int count, bool invert = false)
        {
            _bits = bits;
            Count = count;
            _invert = invert;
        }
        public int Count { get; }
        public bool this[int index]
        {
            get
            {
                if ((uint)index >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(index));
                // Comparing with _invert acts as XOR: a set bit reads true normally and false when
                // inverted.
                return ((_bits[index >> 6] & (1UL << (index & 63))) != 0UL) != _invert;
            }
        }
        public IEnumerator<bool> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return this[i];
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Decodes stored cells on each access instead of materialising a full list of VoxelDesignCell
    /// values.
    /// </summary>
    private sealed class FrozenCells : IReadOnlyList<VoxelDesignCell>
    {
        private readonly IReadOnlyList<StoredCell> _cells;
        private readonly ContentKey[] _keys;
        private readonly VoxelDesignPoint _size;
        public FrozenCells(IReadOnlyList<StoredCell> cells, ContentKey[] keys, VoxelDesignPoint size)
        {
            _cells = cells;
            _keys = keys;
            _size = size;
        }
        public int Count => _cells.Count;
        public VoxelDesignCell this[int index]
        {
            get
            {
                var cell = _cells[index];
                // Linear indices run x fastest, then y, then z; for size 4x3x2 and index 17, plane
                // is 12, z is 1, rem is 5, giving x 1 and y 1.
                var plane = _size.X * _size.Y;
                var z = cell.Index / plane;
                var rem = cell.Index % plane;
                return new VoxelDesignCell(
                    new VoxelDesignPoint(rem % _size.X, rem / _size.X, z),
                    _keys[cell.Slot],
                    cell.R,
                    cell.G,
                    cell.B,
                    cell.A,
                    cell.Yaw);
            }
        }
        public IEnumerator<VoxelDesignCell> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return this[i];
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    private readonly struct StoredCell
    {
        public readonly int Index;
        public readonly ushort Slot;
        public readonly byte R, G, B, A, Yaw;

        public StoredCell(int index, ushort slot, byte r, byte g, byte b, byte a, byte yaw)
        {
            Index = index;
            Slot = slot;
            R = r;
            G = g;
            B = b;
            A = a;
            Yaw = yaw;
        }
    }

    /// <summary>
    /// Stores up to capacity items in 1024-element pages allocated on demand, so a large region
    /// does not need one contiguous array up front.
    /// </summary>
    private sealed class PagedBuffer<T>
    {
        private const int PageSize = 1024;
        private readonly T[][] _pages;
        private readonly int _capacity;
        private int _count;
        private bool _sealed;
        public PagedBuffer(int capacity)
        {
            _capacity = capacity;
            _pages = new T[(capacity + PageSize - 1) / PageSize][];
        }

        public void Add(T value)
        {
            if (_sealed || _count == _capacity) throw new InvalidOperationException("Paged buffer is closed or full.");
            var page = _count / PageSize;
            var offset = _count % PageSize;
            // A page is allocated when its first slot is written, and the last page is trimmed to
            // the remaining capacity; capacity 2500 gives pages of 1024, 1024 and 452.
            if (offset == 0) _pages[page] = new T[Math.Min(PageSize, _capacity - _count)];
            _pages[page][offset] = value;
            _count++;
        }

        public IReadOnlyList<T> Seal()
        {
            // Sealing blocks further Add calls; FrozenPages shares the same page arrays rather
            // than copying them.
            _sealed = true;
            return new FrozenPages(_pages, _count);
        }

        private sealed class FrozenPages : IReadOnlyList<T>
        {
            private readonly T[][] _pages;
            public FrozenPages(T[][] pages, int count)
            {
                _pages = pages;
                Count = count;
            }
            public int Count { get; }
            public T this[int index]
            {
                get
                {
                    if ((uint)index >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(index));
                    // Pages past the last written item stay null, but the Count check guarantees
                    // the page for any valid index exists.
                    return _pages[index / PageSize][index % PageSize];
                }
            }
            public IEnumerator<T> GetEnumerator()
            {
                for (int i = 0; i < Count; i++) yield return this[i];
            }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
