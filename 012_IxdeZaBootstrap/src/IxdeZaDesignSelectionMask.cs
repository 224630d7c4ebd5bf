/*
 * Keeps the set of included cells inside an integer box of at most 64 cells per axis, one bit per
 * cell in ulong words, with x varying fastest, then y, then z. TrySetIncluded, TryExpandAndInclude
 * and TryPaintBox change bits through Set or Resize, then store an Edit in a 256-slot ring that
 * Undo and Redo walk with a cursor. Painting can move or shrink the box itself, so the bounds,
 * axis sizes, volume, bit array and count are always replaced together. Public instance members
 * other than Min, Max and Volume throw unless called on the thread that built the instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Box-bounded cell selection with include/exclude state and undo/redo history.
    /// </summary>
    public sealed class IxdeZaDesignSelectionMask
    {
        /// <summary>
        /// Ring capacity of the history; once it is full, recording a new edit drops the oldest
        /// one.
        /// </summary>
        public const int MaximumHistory = 256;
        private int _sizeX, _sizeY;
        private ulong[] _included;
        private readonly Edit[] _history;
        /// <summary>
        /// _historyStart is the ring slot of the oldest edit, _historyCount the number stored and
        /// _historyCursor how many are applied; entries from the cursor up to the count can be
        /// redone.
        /// </summary>
        private int _historyStart, _historyCount, _historyCursor, _includedCount;
        /// <summary>
        /// The field initializer runs in the constructor, so the owner is the thread that created
        /// the mask.
        /// </summary>
        private readonly int _ownerThread = Thread.CurrentThread.ManagedThreadId;

        public IxdeZaDesignSelectionMask(Vector3Int min, Vector3Int max)
        {
            // Sizes are computed in long so extreme coordinates cannot overflow; reversed bounds
            // give a size below 1 and are rejected.
            var x = (long)max.x - min.x + 1; var y = (long)max.y - min.y + 1; var z = (long)max.z - min.z + 1;
            if (x < 1 || y < 1 || z < 1 || x > 64 || y > 64 || z > 64)
                throw new ArgumentException("Selection bounds must be ordered and at most 64 cells per axis.");
            Min = min; Max = max; _sizeX = (int)x; _sizeY = (int)y; Volume = (int)(x * y * z);
            // The array length rounds up, so 5x5x5 = 125 cells need 2 words; ResetAll starts every
            // cell included with an empty history.
            _included = new ulong[(Volume + 63) / 64]; _history = new Edit[MaximumHistory]; ResetAll();
        }

        public Vector3Int Min { get; private set; }
        public Vector3Int Max { get; private set; }
        public int Volume { get; private set; }
        public int IncludedCount { get { CheckThread(); return _includedCount; } private set { _includedCount = value; } }
        public int ExcludedCount => Volume - IncludedCount;
        public int UndoCount { get { CheckThread(); return _historyCursor; } }
        public int RedoCount { get { CheckThread(); return _historyCount - _historyCursor; } }

        public bool IsIncluded(Vector3Int cell) { CheckThread(); return TryIndex(cell, out var index) && Get(index); }
        public bool TrySetIncluded(Vector3Int cell, bool value)
        {
            CheckThread();
            if (!TryIndex(cell, out var index)) return false;
            var old = Get(index); if (old == value) return false;
            // The edit keeps both states, so Undo writes Previous and Redo writes Next; an
            // unchanged or out-of-box cell returns false and records nothing.
            Record(new Edit(cell, old, value)); Set(index, value); return true;
        }

        /// <summary>
        /// Grows the box to contain the cell, including every added cell and keeping prior
        /// include/exclude state. Fails when an axis would exceed 64 cells.
        /// </summary>
        public bool TryExpandAndInclude(Vector3Int cell)
        {
            CheckThread();
            // A cell already inside the box is a plain toggle, which returns false when it is
            // already included.
            if (TryIndex(cell, out _)) return TrySetIncluded(cell, true);
            var min = Vector3Int.Min(Min, cell);
            var max = Vector3Int.Max(Max, cell);
            if ((long)max.x - min.x + 1 > 64 || (long)max.y - min.y + 1 > 64 || (long)max.z - min.z + 1 > 64) return false;
            // Only the cell and the old bounds are stored: Undo crops back to them and Redo
            // regrows to the union with the cell. Box (0,0,0)-(1,1,1) plus cell (3,0,0) becomes
            // (0,0,0)-(3,1,1), whose 8 new cells are all included.
            var historyEdit = new Edit(cell, Min, Max);
            Resize(min, max); Record(historyEdit); return true;
        }

        /// <summary>Creates a single-cell selection with nothing included.</summary>
        public static IxdeZaDesignSelectionMask CreateEmpty(Vector3Int anchor)
        {
            var mask = new IxdeZaDesignSelectionMask(anchor, anchor);
            // The constructor starts with the one cell included, so its bit and the count are
            // cleared here.
            mask._included[0] = 0UL; mask.IncludedCount = 0; return mask;
        }

        /// <summary>Includes or excludes every cell of the inclusive box between two cells.</summary>
        public bool TryPaintBox(Vector3Int first, Vector3Int second, bool adding)
        {
            CheckThread();
            var min = Vector3Int.Min(first, second); var max = Vector3Int.Max(first, second);
            if (!WithinLimit(min, max)) return false;
            // With nothing included, an added box replaces the bounds instead of joining them; the
            // limit is checked before any change so a failure leaves the mask untouched.
            var accumulateResultMin = adding && IncludedCount > 0 ? Vector3Int.Min(Min, min) : min;
            var accumulateResultMax = adding && IncludedCount > 0 ? Vector3Int.Max(Max, max) : max;
            if (adding && !WithinLimit(accumulateResultMin, accumulateResultMax)) return false;
            // The whole bit array is copied before painting, because painting may crop the box and
            // lose cells; Undo restores from this copy.
            var edit = new Edit(min, max, adding, Min, Max, IncludedCount, (ulong[])_included.Clone());
            // A paint that changes no cell returns false and is not recorded.
            if (!ApplyPaint(min, max, adding)) return false; Record(edit); return true;
        }
        private static bool WithinLimit(Vector3Int min, Vector3Int max) => (long)max.x - min.x + 1 <= 64 && (long)max.y - min.y + 1 <= 64 && (long)max.z - min.z + 1 <= 64;

        private bool ApplyPaint(Vector3Int min, Vector3Int max, bool adding)
        {
            if (adding)
            {
                var resultingMin = IncludedCount > 0 ? Vector3Int.Min(Min, min) : min;
                var resultingMax = IncludedCount > 0 ? Vector3Int.Max(Max, max) : max;
                // Resizing with includeNew false makes the grown area start excluded, so only the
                // painted cells become included.
                if (resultingMin != Min || resultingMax != Max) Resize(resultingMin, resultingMax, false);
            }
            else
            {
                // Removal is clipped to the box, since cells outside it are already not included.
                min = Vector3Int.Max(Min, min); max = Vector3Int.Min(Max, max);
                if (min.x > max.x || min.y > max.y || min.z > max.z) return false;
            }
            var before = IncludedCount;
            var width = max.x - min.x + 1; var height = max.y - min.y + 1; var depth = max.z - min.z + 1;
            for (var z = 0; z < depth; z++) for (var y = 0; y < height; y++) for (var x = 0; x < width; x++)
                { TryIndex(min + new Vector3Int(x, y, z), out var index); Set(index, adding); }
            // After removal the box shrinks to the tightest bounds of the remaining included
            // cells: tight gathers the smallest coordinates and tightMin the largest, starting
            // from opposite corners. If nothing remains included, the box is kept.
            if (!adding && IncludedCount > 0 && IncludedCount != before)
            {
                var tight = Max; var tightMin = Min;
                for (var index = 0; index < Volume; index++)
                    if (Get(index))
                    {
                        // Inverse of the TryIndex layout: with sizes 4 and 3, index 17 gives x 1,
                        // y 4 % 3 = 1, z 17 / 12 = 1.
                        var cell = Min + new Vector3Int(index % _sizeX, (index / _sizeX) % _sizeY, index / (_sizeX * _sizeY));
                        tight = Vector3Int.Min(tight, cell);
                        tightMin = Vector3Int.Max(tightMin, cell);
                    }
                if (tight != Min || tightMin != Max) Resize(tight, tightMin, false);
            }
            return before != IncludedCount;
        }
        public bool Undo()
        {
            CheckThread();
            if (_historyCursor == 0) return false;
            // Slot of the most recently applied edit.
            var edit = _history[(_historyStart + _historyCursor - 1) % MaximumHistory];
            // The snapshot is cloned again so it stays intact for a later undo after a redo.
            if (edit.Painted) { Min = edit.BeforeMin; Max = edit.BeforeMax; _sizeX = Max.x - Min.x + 1; _sizeY = Max.y - Min.y + 1; Volume = _sizeX * _sizeY * (Max.z - Min.z + 1); _included = (ulong[])edit.BeforeBits.Clone(); IncludedCount = edit.BeforeCount; }
            else if (edit.Expanded) Resize(edit.BeforeMin, edit.BeforeMax);
            else if (TryIndex(edit.Cell, out var index)) Set(index, edit.Previous);
            _historyCursor--; return true;
        }

        public bool Redo()
        {
            CheckThread();
            if (_historyCursor == _historyCount) return false;
            var edit = _history[(_historyStart + _historyCursor) % MaximumHistory];
            // Redo repeats the paint on the current state instead of storing the result.
            if (edit.Painted) ApplyPaint(edit.RangeMin, edit.RangeMax, edit.Next);
            else if (edit.Expanded) Resize(Vector3Int.Min(Min, edit.Cell), Vector3Int.Max(Max, edit.Cell));
            else if (TryIndex(edit.Cell, out var index)) Set(index, edit.Next);
            _historyCursor++; return true;
        }

        private void Record(Edit edit)
        {
            // A new edit discards the redo tail; clearing the slots drops their bit snapshots.
            for (var i = _historyCursor; i < _historyCount; i++) _history[(_historyStart + i) % MaximumHistory] = default;
            _historyCount = _historyCursor;
            // When full, the oldest entry is dropped: start 0 and count 256 become start 1 and
            // count 255, and the edit goes into slot (1 + 255) % 256 = 0.
            if (_historyCount == MaximumHistory) { _historyStart = (_historyStart + 1) % MaximumHistory; _historyCount--; }
            _history[(_historyStart + _historyCount) % MaximumHistory] = edit;
            _historyCount++; _historyCursor = _historyCount;
        }

        private void Resize(Vector3Int min, Vector3Int max, bool includeNew = true)
        {
            var x = (int)((long)max.x - min.x + 1); var y = (int)((long)max.y - min.y + 1); var z = (int)((long)max.z - min.z + 1);
            // count starts at the default state of the new box and is adjusted for each old cell
            // copied in.
            var volume = x * y * z; var count = includeNew ? volume : 0;
            var bits = new ulong[(volume + 63) / 64];
            if (includeNew)
            {
                for (var i = 0; i < bits.Length; i++) bits[i] = ulong.MaxValue;
                // Padding bits past the volume stay clear: 100 cells leave 100 % 64 = 36 used bits
                // in the last word.
                if (volume % 64 != 0) bits[bits.Length - 1] = (1UL << (volume % 64)) - 1;
            }
            for (var old = 0; old < Volume; old++)
            {
                // Old cells that match the default need no write, and cells outside the new box
                // are dropped.
                var value = Get(old); if (value == includeNew) continue;
                var cell = Min + new Vector3Int(old % _sizeX, (old / _sizeX) % _sizeY, old / (_sizeX * _sizeY));
                if (cell.x < min.x || cell.y < min.y || cell.z < min.z || cell.x > max.x || cell.y > max.y || cell.z > max.z) continue;
                var index = cell.x - min.x + x * ((cell.y - min.y) + y * (cell.z - min.z));
                if (value) { bits[index >> 6] |= 1UL << (index & 63); count++; }
                else { bits[index >> 6] &= ~(1UL << (index & 63)); count--; }
            }
            Min = min; Max = max; _sizeX = x; _sizeY = y; Volume = volume; _included = bits; IncludedCount = count;
        }

        public void ResetAll()
        {
            CheckThread();
            for (var i = 0; i < _included.Length; i++) _included[i] = ulong.MaxValue;
            // The last word is masked so padding bits past Volume stay clear.
            if (Volume % 64 != 0) _included[_included.Length - 1] = (1UL << (Volume % 64)) - 1;
            IncludedCount = Volume; _historyStart = _historyCount = _historyCursor = 0; Array.Clear(_history, 0, _history.Length);
        }

        /// <summary>
        /// Returns a read-only copy of the include state of every cell in the box.
        /// </summary>
        public IReadOnlyList<bool> SnapshotIncluded()
        {
            // Entries follow the bit layout, with x varying fastest.
            CheckThread(); var snapshot = new bool[Volume];
            for (var index = 0; index < Volume; index++) snapshot[index] = Get(index);
            return Array.AsReadOnly(snapshot);
        }

        public int CopyExcludedCells(List<Vector3Int> target, int maximumCells)
            => CopyCells(target, maximumCells, included: false);
        public int CopyIncludedCells(List<Vector3Int> target, int maximumCells)
            => CopyCells(target, maximumCells, included: true);
        private int CopyCells(List<Vector3Int> target, int maximumCells, bool included)
        {
            CheckThread(); if (target == null) throw new ArgumentNullException(nameof(target));
            if (maximumCells < 0) throw new ArgumentOutOfRangeException(nameof(maximumCells));
            target.Clear();
            // Collection stops once maximumCells positions are gathered; zero yields an emptied
            // list and 0.
            for (var wordIndex = 0; wordIndex < _included.Length && target.Count < maximumCells; wordIndex++)
            {
                // Inverting a word for excluded cells also sets its padding bits, which the Volume
                // check below stops at.
                var word = included ? _included[wordIndex] : ~_included[wordIndex];
                if (word == 0UL) continue;
                for (var bit = 0; bit < 64 && target.Count < maximumCells; bit++)
                {
                    var index = wordIndex * 64 + bit;
                    if (index >= Volume) break;
                    if ((word & (1UL << bit)) != 0UL)
                        target.Add(Min + new Vector3Int(index % _sizeX, (index / _sizeX) % _sizeY, index / (_sizeX * _sizeY)));
                }
            }
            return target.Count;
        }

        private bool TryIndex(Vector3Int cell, out int index)
        {
            index = 0;
            if (cell.x < Min.x || cell.y < Min.y || cell.z < Min.z || cell.x > Max.x || cell.y > Max.y || cell.z > Max.z) return false;
            // x varies fastest, then y, then z, matching the bit order.
            index = cell.x - Min.x + _sizeX * ((cell.y - Min.y) + _sizeY * (cell.z - Min.z)); return true;
        }

        private bool Get(int index) => (_included[index >> 6] & (1UL << (index & 63))) != 0;
        private void Set(int index, bool value)
        {
            // The count changes only when a bit flips, so IncludedCount always equals the number
            // of set bits.
            if (Get(index) == value) return;
            var bit = 1UL << (index & 63);
            if (value) { _included[index >> 6] |= bit; IncludedCount++; } else { _included[index >> 6] &= ~bit; IncludedCount--; }
        }
        private void CheckThread()
        {
            if (Thread.CurrentThread.ManagedThreadId != _ownerThread)
                throw new InvalidOperationException("Selection must stay on its owner thread.");
        }

        /// <summary>
        /// Each constructor builds one kind of edit: a single-cell toggle when neither Expanded nor
        /// Painted is set, a box expansion, or a paint carrying a full bit snapshot; cleared ring
        /// slots hold default.
        /// </summary>
        private readonly struct Edit
        {
            public readonly Vector3Int Cell, BeforeMin, BeforeMax;
            public readonly Vector3Int RangeMin, RangeMax;
            public readonly bool Previous, Next, Expanded, Painted;
            public readonly int BeforeCount;
            public readonly ulong[] BeforeBits;
            public Edit(Vector3Int cell, bool previous, bool next)
            { Cell = cell; Previous = previous; Next = next; Expanded = false; BeforeMin = BeforeMax = default; Painted = false; BeforeBits = null; BeforeCount = 0; RangeMin = RangeMax = default; }
            public Edit(Vector3Int cell, Vector3Int beforeMin, Vector3Int beforeMax)
            { Cell = cell; BeforeMin = beforeMin; BeforeMax = beforeMax; Expanded = true; Previous = false; Next = true; Painted = false; BeforeBits = null; BeforeCount = 0; RangeMin = RangeMax = default; }
            public Edit(Vector3Int min, Vector3Int max, bool adding, Vector3Int beforeMin, Vector3Int beforeMax, int beforeCount, ulong[] beforeBits)
            { RangeMin = min; RangeMax = max; Next = adding; BeforeMin = beforeMin; BeforeMax = beforeMax; BeforeCount = beforeCount; BeforeBits = beforeBits; Cell = default; Previous = Expanded = false; Painted = true; }
        }
    }
}
