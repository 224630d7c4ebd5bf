/*
 * Draws a wireframe preview of a cell-grid selection from a reusable pool of LineBox objects, each
 * made of twelve LineRenderer edges under one hidden root object. Present, PresentDrag and
 * PresentIncludedCells turn cells into integer bounds, with min inclusive and max set to the
 * larger coordinate plus one. They reject ranges wider than 64 cells on any axis and coordinates
 * beyond ±16777216, then move and recolor boxes through SetBox, which creates them lazily through
 * EnsureView and CreateBox. Snapshots of the last arguments let a repeated call with the same data
 * return without rebuilding. After each change UpdateViewVisibility turns the root on only while
 * some box is active.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// World-space wireframe preview of the design selection. It uses a fixed set of line
    /// boxes, so choosing a large volume never creates per-block objects in the range.
    /// </summary>
    public sealed class IxdeZaDesignSelectionView : MonoBehaviour
    {
        /// <summary>
        /// Both caps size fixed slot arrays, so cells past the 32nd usable one are never
        /// highlighted.
        /// </summary>
        public const int MaximumExcludedHighlights = 32;
        public const int MaximumIncludedHighlights = 32;
        /// <summary>
        /// Extent is measured as max+1-min, so first x=0 with second x=63 gives 64 and is drawn,
        /// while second x=64 gives 65 and is rejected.
        /// </summary>
        private const long MaximumAxisExtent = 64L;
        /// <summary>
        /// 16777216 is 2^24, the largest magnitude up to which a float holds every integer exactly,
        /// so box corners stored in Vector3 stay on exact cell boundaries.
        /// </summary>
        private const long MaximumPreciselyRepresentableCoordinate = 16777216L;
        private static readonly Color FirstColor = new(1.0f, 0.72f, 0.12f, 1.0f);
        private static readonly Color SecondColor = new(0.12f, 0.90f, 1.0f, 1.0f);
        private static readonly Color BoundsColor = new(0.12f, 0.90f, 1.0f, 1.0f);
        private static readonly Color DragBoundsColor = new(0.42f, 0.48f, 0.52f, 0.72f);
        private static readonly Color IncludedCandidateColor = new(0.20f, 1.0f, 0.25f, 1.0f);
        private static readonly Color ExcludedCandidateColor = new(1.0f, 0.16f, 0.12f, 1.0f);
        private static readonly Color ExcludedCellColor = new(0.95f, 0.28f, 0.18f, 1.0f);
        private static readonly Color AddDragColor = new(0.20f, 1.0f, 0.25f, 1.0f);
        private static readonly Color RemoveDragColor = new(1.0f, 0.16f, 0.12f, 1.0f);
        /// <summary>
        /// Cached IDs used by SetBox to tint each box through its MaterialPropertyBlock instead of
        /// a per-box material.
        /// </summary>
        private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorProperty = Shader.PropertyToID("_Color");
        /// <summary>
        /// Slots are reused by index; each snapshot entry records the cell drawn in the matching
        /// slot so a later call can be compared without allocating.
        /// </summary>
        private readonly LineBox[] _excludedBoxes = new LineBox[MaximumExcludedHighlights];
        private readonly Vector3Int[] _excludedSnapshot = new Vector3Int[MaximumExcludedHighlights];
        private readonly LineBox[] _includedBoxes = new LineBox[MaximumIncludedHighlights];
        private readonly Vector3Int[] _includedSnapshot = new Vector3Int[MaximumIncludedHighlights];
        private GameObject _view;
        private Material _material;
        private LineBox _boundsBox;
        private LineBox _firstBox;
        private LineBox _secondBox;
        private LineBox _candidateBox;
        private LineBox _dragBox;
        /// <summary>
        /// Number of leading slots in use; slots at or past the count are kept inactive, so only
        /// those below it need checking.
        /// </summary>
        private int _excludedCount;
        private int _includedCount;
        /// <summary>
        /// Once set, Present hides the corner boxes, draws the bounds in DragBoundsColor and no
        /// longer requires the candidate to lie inside the bounds.
        /// </summary>
        private bool _dragMode;
        /// <summary>
        /// Together with _first, _second, _candidate and _candidateIncluded this caches the last
        /// Present call; setting it false forces the next call to rebuild.
        /// </summary>
        private bool _hasPresentation;
        private Vector3Int? _first;
        private Vector3Int? _second;
        private Vector3Int? _candidate;
        private bool _candidateIncluded;

        /// <summary>Creates the view and the bounds box ahead of use, then hides them.</summary>
        public void Prewarm()
        {
            // Without a usable shader nothing is created and the method does nothing.
            if (!EnsureView()) return;
            _boundsBox ??= CreateBox("Selection bounds");
            SetBoxInactive(_boundsBox);
            // The new box was created active, so the root is hidden directly to keep the prewarmed
            // objects invisible.
            _view.SetActive(false);
        }

        /// <summary>Draw the drag region as a single preview. Per-cell highlights are only for discrete adjustments.</summary>
        public void EnableDragSelectionMode()
        {
            _dragMode = true;
            // Forces the next Present to rebuild, because drag mode changes which boxes and colors
            // it uses.
            _hasPresentation = false;
            SetBoxInactive(_firstBox);
            SetBoxInactive(_secondBox);
            UpdateViewVisibility();
        }

        /// <summary>Presents the inclusive region between two cells as the drag preview.</summary>
        public void PresentDrag(Vector3Int? first, Vector3Int? second, bool adding)
        {
            // A missing or out-of-range endpoint hides only the drag box; boxes drawn by Present
            // stay as they are.
            if (!first.HasValue || !second.HasValue || !CanRepresentCell(first.Value) || !CanRepresentCell(second.Value))
            {
                SetBoxInactive(_dragBox);
                UpdateViewVisibility();
                return;
            }

            // Example: first (2,5,0) and second (0,3,1) give min (0,3,0) and max (3,6,2), a box
            // covering three cells on x, three on y and two on z.
            long minX = Math.Min((long)first.Value.x, (long)second.Value.x);
            long minY = Math.Min((long)first.Value.y, (long)second.Value.y);
            long minZ = Math.Min((long)first.Value.z, (long)second.Value.z);
            long maxX = Math.Max((long)first.Value.x, (long)second.Value.x) + 1L;
            long maxY = Math.Max((long)first.Value.y, (long)second.Value.y) + 1L;
            long maxZ = Math.Max((long)first.Value.z, (long)second.Value.z) + 1L;
            // The min values were already range-checked through CanRepresentCell, so only the
            // extent and the max values remain to check.
            if (maxX - minX > MaximumAxisExtent || maxY - minY > MaximumAxisExtent || maxZ - minZ > MaximumAxisExtent ||
                !CanRepresent(maxX) || !CanRepresent(maxY) || !CanRepresent(maxZ))
            {
                SetBoxInactive(_dragBox);
                UpdateViewVisibility();
                return;
            }

            // The view is created only after validation, so invalid input never creates the root.
            if (!EnsureView()) return;
            SetBox(ref _dragBox, "Drag selection preview", minX, minY, minZ, maxX, maxY, maxZ, adding ? AddDragColor : RemoveDragColor);
            UpdateViewVisibility();
        }

        /// <summary>Presents up to the first 32 representable included cells in the given order.</summary>
        public void PresentIncludedCells(IReadOnlyList<Vector3Int> cells)
        {
            // An unchanged list leaves every box untouched.
            if (IncludedCellsMatch(cells))
            {
                UpdateViewVisibility();
                return;
            }

            _includedCount = 0;
            int count = cells?.Count ?? 0;
            // Unrepresentable cells are skipped without using a slot, so for cells [A, bad, B] A
            // fills slot 0 and B fills slot 1.
            for (int index = 0; index < count && _includedCount < MaximumIncludedHighlights; index++)
            {
                Vector3Int cell = cells[index];
                if (!CanRepresentCell(cell)) continue;
                int slot = _includedCount;
                _includedSnapshot[slot] = cell;
                SetCell(ref _includedBoxes[slot], "Included selection cell " + slot, cell, IncludedCandidateColor);
                _includedCount++;
            }

            // Hides slots left over from a previous, longer list.
            for (int index = _includedCount; index < _includedBoxes.Length; index++)
                SetBoxInactive(_includedBoxes[index]);
            UpdateViewVisibility();
        }

        /// <summary>Presents the bounds between two cells without a candidate or excluded cells.</summary>
        public void Present(Vector3Int? first, Vector3Int? second)
        {
            Present(first, second, null, false, null);
        }

        /// <summary>
        /// Presents the bounds, the two corner cells, an optional candidate and the excluded
        /// cells that lie inside the bounds.
        /// </summary>
        public void Present(
            Vector3Int? first,
            Vector3Int? second,
            Vector3Int? candidate,
            bool candidateIncluded,
            IReadOnlyList<Vector3Int> excludedCells)
        {
            // With nothing to show outside drag mode, everything is cleared, including the drag
            // and included boxes; in drag mode the call continues, so the drag box survives.
            if (!_dragMode && !first.HasValue && !second.HasValue && !candidate.HasValue &&
                (excludedCells == null || excludedCells.Count == 0)) { Clear(); return; }

            long minX = 0L;
            long minY = 0L;
            long minZ = 0L;
            long maxX = 0L;
            long maxY = 0L;
            long maxZ = 0L;
            // The bounds box, and with it any excluded cell, is drawn only when both corners are
            // given.
            bool hasRange = first.HasValue && second.HasValue;
            // An invalid corner hides the boxes this method owns but leaves the drag and included
            // boxes, and clearing the cache makes the next valid call rebuild.
            if ((first.HasValue && !CanRepresentCell(first.Value)) || (second.HasValue && !CanRepresentCell(second.Value)))
            {
                HideLegacyPresentation();
                _hasPresentation = false;
                UpdateViewVisibility();
                return;
            }

            if (hasRange)
            {
                minX = Math.Min((long)first.Value.x, (long)second.Value.x);
                minY = Math.Min((long)first.Value.y, (long)second.Value.y);
                minZ = Math.Min((long)first.Value.z, (long)second.Value.z);
                maxX = Math.Max((long)first.Value.x, (long)second.Value.x) + 1L;
                maxY = Math.Max((long)first.Value.y, (long)second.Value.y) + 1L;
                maxZ = Math.Max((long)first.Value.z, (long)second.Value.z) + 1L;
                // Same limits as PresentDrag.
                if (maxX - minX > MaximumAxisExtent || maxY - minY > MaximumAxisExtent || maxZ - minZ > MaximumAxisExtent ||
                    !CanRepresent(maxX) || !CanRepresent(maxY) || !CanRepresent(maxZ))
                {
                    HideLegacyPresentation();
                    _hasPresentation = false;
                    UpdateViewVisibility();
                    return;
                }
            }

            // Lifted == on the nullables is true only when both sides are null or hold equal
            // cells; ExcludedCellsMatch works from the cached corners, which equal the new ones
            // once they have matched.
            if (_hasPresentation && _first == first && _second == second && _candidate == candidate &&
                _candidateIncluded == candidateIncluded && ExcludedCellsMatch(excludedCells) && _view != null)
            {
                UpdateViewVisibility();
                return;
            }
            _hasPresentation = true;
            _first = first;
            _second = second;
            _candidate = candidate;
            _candidateIncluded = candidateIncluded;
            // The count restarts at zero and the snapshot is overwritten slot by slot in the loop
            // below.
            _excludedCount = 0;

            // Without a shader nothing can be drawn, so the method hides what this path owns and
            // stops.
            if (!EnsureView())
            {
                HideLegacyPresentation();
                UpdateViewVisibility();
                return;
            }

            if (hasRange) SetBox(ref _boundsBox, "Selection bounds", minX, minY, minZ, maxX, maxY, maxZ, _dragMode ? DragBoundsColor : BoundsColor);
            else SetBoxInactive(_boundsBox);
            if (first.HasValue)
            {
                if (_dragMode) SetBoxInactive(_firstBox);
                else SetCell(ref _firstBox, "Selection A", first.Value, FirstColor);
            }
            else SetBoxInactive(_firstBox);
            if (second.HasValue)
            {
                if (_dragMode) SetBoxInactive(_secondBox);
                else SetCell(ref _secondBox, "Selection B", second.Value, SecondColor);
            }
            else SetBoxInactive(_secondBox);
            // Outside drag mode with a range the candidate must lie in the bounds: with bounds x
            // in [0,3), a candidate at x=3 is hidden.
            if (candidate.HasValue && CanRepresentCell(candidate.Value) && (_dragMode || !hasRange || Contains(minX, minY, minZ, maxX, maxY, maxZ, candidate.Value)))
                SetCell(ref _candidateBox, "Selection candidate", candidate.Value, candidateIncluded ? IncludedCandidateColor : ExcludedCandidateColor);
            else SetBoxInactive(_candidateBox);

            // Only the first 32 list entries are examined, so an in-bounds cell at index 40 is
            // never shown even when earlier entries were filtered out.
            var count = hasRange && excludedCells != null ? Math.Min(excludedCells.Count, MaximumExcludedHighlights) : 0;
            for (int index = 0; index < count; index++)
            {
                var cell = excludedCells[index];
                if (!CanRepresentCell(cell)) continue;
                if (!Contains(minX, minY, minZ, maxX, maxY, maxZ, cell)) continue;
                _excludedSnapshot[_excludedCount] = cell;
                SetCell(ref _excludedBoxes[_excludedCount], "Excluded selection cell " + _excludedCount, cell, ExcludedCellColor);
                _excludedCount++;
            }

            // Hides slots left over from a previous presentation that had more excluded cells.
            for (int index = _excludedCount; index < _excludedBoxes.Length; index++)
                SetBoxInactive(_excludedBoxes[index]);
            UpdateViewVisibility();
        }

        public void Clear()
        {
            // Resets the cache and hides every box but keeps the objects for reuse; drag mode
            // stays as it is.
            _hasPresentation = false;
            _first = null;
            _second = null;
            _candidate = null;
            _candidateIncluded = false;
            _excludedCount = 0;
            _includedCount = 0;
            SetBoxInactive(_boundsBox);
            SetBoxInactive(_firstBox);
            SetBoxInactive(_secondBox);
            SetBoxInactive(_candidateBox);
            SetBoxInactive(_dragBox);
            for (int index = 0; index < _excludedBoxes.Length; index++)
                SetBoxInactive(_excludedBoxes[index]);
            for (int index = 0; index < _includedBoxes.Length; index++)
                SetBoxInactive(_includedBoxes[index]);
            // The root is hidden directly, since every box is now inactive.
            HidePresentation();
        }

        /// <summary>Compares the first up-to-32 representable cells with the presented ones without allocating.</summary>
        private bool IncludedCellsMatch(IReadOnlyList<Vector3Int> cells)
        {
            // Must mirror the filter and cap of PresentIncludedCells exactly so that each matched
            // cell lines up with the slot it would fill.
            int matched = 0;
            int count = cells?.Count ?? 0;
            for (int index = 0; index < count && matched < MaximumIncludedHighlights; index++)
            {
                Vector3Int cell = cells[index];
                if (!CanRepresentCell(cell)) continue;
                // A list that yields more usable cells than were drawn, or a different cell at a
                // slot, is a mismatch.
                if (matched >= _includedCount || _includedSnapshot[matched] != cell) return false;
                matched++;
            }
            // A list that yields fewer usable cells is a mismatch; a null list matches only when
            // nothing was drawn.
            return matched == _includedCount;
        }

        /// <summary>
        /// Hides the boxes that Present owns and resets the excluded count; the drag and included
        /// boxes belong to the other methods and are left alone.
        /// </summary>
        private void HideLegacyPresentation()
        {
            SetBoxInactive(_boundsBox);
            SetBoxInactive(_firstBox);
            SetBoxInactive(_secondBox);
            SetBoxInactive(_candidateBox);
            for (int index = 0; index < _excludedBoxes.Length; index++) SetBoxInactive(_excludedBoxes[index]);
            _excludedCount = 0;
        }

        private void UpdateViewVisibility()
        {
            // Before EnsureView has run there is no root to toggle.
            if (_view == null)
                return;

            bool hasRenderedBox = IsBoxActive(_boundsBox)
                || IsBoxActive(_firstBox)
                || IsBoxActive(_secondBox)
                || IsBoxActive(_candidateBox)
                || IsBoxActive(_dragBox);
            // Slots at or past each count are already inactive, so only used slots are checked,
            // and the loop stops at the first active one.
            for (int index = 0; index < _excludedCount && !hasRenderedBox; index++)
                hasRenderedBox = IsBoxActive(_excludedBoxes[index]);
            for (int index = 0; index < _includedCount && !hasRenderedBox; index++)
                hasRenderedBox = IsBoxActive(_includedBoxes[index]);

            _view.SetActive(hasRenderedBox);
        }

        private static bool IsBoxActive(LineBox box)
        {
            // activeSelf ignores the root's own state, which matters because the root's state is
            // set from this result.
            return box != null && box.Object != null && box.Object.activeSelf;
        }

        private bool ExcludedCellsMatch(IReadOnlyList<Vector3Int> cells)
        {
            int matched = 0;
            // Bounds come from the cached corners; without both corners nothing is counted, so
            // this matches only when no excluded cells are drawn.
            if (cells != null && _first.HasValue && _second.HasValue)
            {
                long minX = Math.Min((long)_first.Value.x, (long)_second.Value.x);
                long minY = Math.Min((long)_first.Value.y, (long)_second.Value.y);
                long minZ = Math.Min((long)_first.Value.z, (long)_second.Value.z);
                long maxX = Math.Max((long)_first.Value.x, (long)_second.Value.x) + 1L;
                long maxY = Math.Max((long)_first.Value.y, (long)_second.Value.y) + 1L;
                long maxZ = Math.Max((long)_first.Value.z, (long)_second.Value.z) + 1L;
                // Same cap and filter as the excluded-cell loop in Present.
                int count = Math.Min(cells.Count, MaximumExcludedHighlights);
                for (int index = 0; index < count; index++)
                {
                    Vector3Int cell = cells[index];
                    if (!CanRepresentCell(cell) || !Contains(minX, minY, minZ, maxX, maxY, maxZ, cell)) continue;
                    if (matched >= _excludedCount || _excludedSnapshot[matched] != cell) return false;
                    matched++;
                }
            }
            return matched == _excludedCount;
        }

        /// <summary>
        /// Min is inclusive and max exclusive, matching the max+1 bounds.
        /// </summary>
        private static bool Contains(long minX, long minY, long minZ, long maxX, long maxY, long maxZ, Vector3Int cell)
        {
            return cell.x >= minX && cell.x < maxX && cell.y >= minY && cell.y < maxY && cell.z >= minZ && cell.z < maxZ;
        }

        private static bool CanRepresentCell(Vector3Int cell)
        {
            // The far corner of a cell's box sits at cell+1, so that must be in range too; adding
            // in long avoids int overflow at int.MaxValue.
            return CanRepresent(cell.x) && CanRepresent(cell.y) && CanRepresent(cell.z)
                && CanRepresent(cell.x + 1L) && CanRepresent(cell.y + 1L) && CanRepresent(cell.z + 1L);
        }

        private static bool CanRepresent(long value)
        {
            return value >= -MaximumPreciselyRepresentableCoordinate && value <= MaximumPreciselyRepresentableCoordinate;
        }

        private bool EnsureView()
        {
            if (_view != null) return true;
        // Prefers the URP unlit shader and falls back to Sprites/Default; if neither is found no
        // objects are created and callers skip drawing.
        Shader shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default");
        if (shader == null) return false;
        // DontSave keeps these runtime objects out of the saved scene, so OnDestroy destroys them
        // explicitly.
        _view = new GameObject("Design selection highlights") { hideFlags = HideFlags.DontSave };
        _view.transform.SetParent(transform, false);
        _material = new Material(shader) { name = "Design selection highlights", hideFlags = HideFlags.DontSave };
        // A white base color leaves the per-box property block tint as the only source of color.
        if (_material.HasProperty("_BaseColor")) _material.SetColor("_BaseColor", Color.white);
        if (_material.HasProperty("_Color")) _material.SetColor("_Color", Color.white);
        return true;
    }

        private void SetCell(ref LineBox box, string name, Vector3Int cell, Color color)
        {
            // A single cell spans from the cell to cell+1 on each axis.
            SetBox(ref box, name, cell.x, cell.y, cell.z, cell.x + 1L, cell.y + 1L, cell.z + 1L, color);
        }

        private void SetBox(ref LineBox box, string name, long minX, long minY, long minZ, long maxX, long maxY, long maxZ, Color color)
        {
            // Boxes are created on first use; a null result means no shader was found.
            box ??= CreateBox(name);
            if (box == null) return;
            // Old colors are cleared, then the color is written to whichever of the two color
            // properties the shader has.
            box.PropertyBlock.Clear();
            if (_material.HasProperty(BaseColorProperty)) box.PropertyBlock.SetColor(BaseColorProperty, color);
            if (_material.HasProperty(ColorProperty)) box.PropertyBlock.SetColor(ColorProperty, color);

            // Corner index bits pick max on an axis: bit 0 for x, bit 1 for y, bit 2 for z, so
            // index 5 (binary 101) is (maxX, minY, maxZ).
            Vector3[] v = box.Corners;
            for (int index = 0; index < v.Length; index++)
                v[index] = new Vector3((index & 1) == 0 ? minX : maxX, (index & 2) == 0 ? minY : maxY, (index & 4) == 0 ? minZ : maxZ);

            // Each corner gets an edge along every axis whose bit is clear, ending at the corner
            // with that bit set; corner 0 yields edges to 1, 2 and 4, corner 7 yields none, twelve
            // in all.
            int edge = 0;
            for (int corner = 0; corner < v.Length; corner++)
            {
                for (int axis = 0; axis < 3; axis++)
                {
                    if ((corner & (1 << axis)) != 0) continue;
                    box.Edges[edge].SetPosition(0, v[corner]);
                    box.Edges[edge].SetPosition(1, v[corner | (1 << axis)]);
                    // White vertex colors keep the property block tint unchanged.
                    box.Edges[edge].startColor = Color.white;
                    box.Edges[edge].endColor = Color.white;
                    box.Edges[edge].SetPropertyBlock(box.PropertyBlock);
                    edge++;
                }
            }
            // Only the box is activated; callers then call UpdateViewVisibility to show the root.
            box.Object.SetActive(true);
        }

        private LineBox CreateBox(string name)
        {
            if (!EnsureView()) return null;
            var boxGo = new GameObject(name) { hideFlags = HideFlags.DontSave };
            boxGo.transform.SetParent(_view.transform, false);
            // Twelve renderers, one per cube edge, as the edge loop in SetBox expects.
            var edges = new LineRenderer[12];
            for (int index = 0; index < edges.Length; index++)
            {
                var child = new GameObject("Edge " + index) { hideFlags = HideFlags.DontSave };
                child.transform.SetParent(boxGo.transform, false);
                var line = child.AddComponent<LineRenderer>();
                // World space makes the corner coordinates world positions, whatever the parent
                // transforms are.
                line.useWorldSpace = true;
                line.positionCount = 2;
                line.startWidth = line.endWidth = 0.035f;
                // All edges share one material; per-box color comes from the property block, so no
                // material copies are made.
                line.sharedMaterial = _material;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                edges[index] = line;
            }
            return new LineBox(boxGo, edges, new MaterialPropertyBlock());
        }

        /// <summary>
        /// Tolerates a box that was never created or whose object has been destroyed.
        /// </summary>
        private static void SetBoxInactive(LineBox box)
        {
            if (box != null && box.Object != null) box.Object.SetActive(false);
        }

        private void HidePresentation()
        {
            if (_view != null) _view.SetActive(false);
        }

        private void OnDestroy()
        {
            Clear();
            // Destroying the root also destroys every box under it; remaining LineBox references
            // then fail the null checks in SetBoxInactive and IsBoxActive.
            if (_view != null) Destroy(_view);
            if (_material != null) Destroy(_material);
            _view = null;
            _material = null;
        }

        /// <summary>
        /// Holds one box's object, its twelve edge renderers, the property block carrying its color
        /// and a reusable corner buffer.
        /// </summary>
        private sealed class LineBox
        {
            public readonly GameObject Object;
            public readonly LineRenderer[] Edges;
            public readonly MaterialPropertyBlock PropertyBlock;
            /// <summary>
            /// Reused by every SetBox call, so repositioning a box allocates nothing.
            /// </summary>
            public readonly Vector3[] Corners = new Vector3[8];
            public LineBox(GameObject gameObject, LineRenderer[] edges, MaterialPropertyBlock propertyBlock)
            { Object = gameObject; Edges = edges; PropertyBlock = propertyBlock; }
        }
    }
}
