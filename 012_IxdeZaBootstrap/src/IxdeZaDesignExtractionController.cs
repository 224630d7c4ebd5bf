/*
 * Manages a voxel region selection and exports it as a design file, all on the thread that built
 * the controller. A selection is either two corner cells that define a box mask, or a mask built
 * by painting boxes in and out; in paint mode First and Second mirror the mask bounds. Each edit
 * first passes CheckAdmission, which wipes everything through Cancel when admission drops or the
 * bound context changes. BeginExport validates the selection and starts the capture, then repeated
 * Tick calls step it, encode the finished document and publish it to the export directory.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using IxdeZa.Core.Authoring;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Disposal cancels any capture and clears all state; after that every member guarded by
    /// CheckThread throws ObjectDisposedException.
    /// </summary>
    public sealed class IxdeZaDesignExtractionController : IDisposable
    {
        /// <summary>
        /// BeginExport starts this capture and Tick advances and completes it; every failure path
        /// and Cancel call its Cancel.
        /// </summary>
        private readonly IDesignExtractionCapture _capture;
        /// <summary>
        /// Polled by CheckAdmission on each guarded call; returning false makes it cancel the whole
        /// selection.
        /// </summary>
        private readonly Func<bool> _admitted;
        /// <summary>
        /// When true, pointer-driven edits are refused; the panel variants skip this check.
        /// </summary>
        private readonly Func<bool> _inputSuppressed;
        /// <summary>
        /// Supplies the current context object; a selection is bound to the value seen when it was
        /// made, compared with Equals.
        /// </summary>
        private readonly Func<object> _context;
        private readonly string _directory;
        /// <summary>
        /// Context captured when the selection was made; null means not bound yet, so any non-null
        /// context is accepted.
        /// </summary>
        private object _selectedContext;
        /// <summary>
        /// Kept from BeginExport for the Complete call in Tick and for the file name in Publish.
        /// </summary>
        private string _name, _category;
        private bool _disposed;
        /// <summary>
        /// Null whenever no valid box exists; the counters below then read 0.
        /// </summary>
        private IxdeZaDesignSelectionMask _selectionMask;
        /// <summary>
        /// True after a paint edit: First and Second then follow the mask bounds through
        /// SyncPaintBounds and are null when nothing is kept. False in corner mode, where the
        /// picked corners stand.
        /// </summary>
        private bool _paintSelection;
        /// <summary>
        /// The field initializer runs during construction, so the constructing thread becomes the
        /// only one CheckThread accepts.
        /// </summary>
        private readonly int _ownerThread = Thread.CurrentThread.ManagedThreadId;
        public string Status { get; private set; } =
            "Giữ phải kéo để thêm, giữ trái kéo để bớt.";

        /// <summary>
        /// Rejects null delegates and a blank directory; the path is made absolute here, so a
        /// relative path resolves against the current directory at construction time, not at
        /// publish time.
        /// </summary>
        public IxdeZaDesignExtractionController(
            IDesignExtractionCapture capture,
            Func<bool> admitted,
            Func<bool> inputSuppressed,
            Func<object> context,
            string exportDirectory)
        {
            _capture = capture
                ?? throw new ArgumentNullException(nameof(capture));

            _admitted = admitted
                ?? throw new ArgumentNullException(nameof(admitted));

            _inputSuppressed = inputSuppressed
                ?? throw new ArgumentNullException(
                    nameof(inputSuppressed));

            _context = context
                ?? throw new ArgumentNullException(nameof(context));

            if (string.IsNullOrWhiteSpace(exportDirectory))
            {
                throw new ArgumentException(
                    "Export directory is required.");
            }

            _directory =
                Path.GetFullPath(exportDirectory);
        }

        /// <summary>
        /// Corner cells as picked, or the mask bounds in paint mode and after expansion;
        /// BeginExport needs both set.
        /// </summary>
        public Vector3Int? First { get; private set; }
        public Vector3Int? Second { get; private set; }

        /// <summary>
        /// True from a successful BeginExport until Tick publishes or a failure or Cancel resets
        /// it; selection edits are refused meanwhile.
        /// </summary>
        public bool IsExporting { get; private set; }

        /// <summary>
        /// Set only after a publish succeeds and cleared by every selection change, so it never
        /// names a file for a selection edited since.
        /// </summary>
        public string ExportedPath { get; private set; }
        /// <summary>
        /// This and the queries below report an absent mask as empty: false or 0.
        /// </summary>
        public bool HasSelection
        {
            get
            {
                CheckThread();

                return _selectionMask != null;
            }
        }

        public int SelectionVolume
        {
            get
            {
                CheckThread();

                return _selectionMask?.Volume ?? 0;
            }
        }

        public int IncludedCellCount
        {
            get
            {
                CheckThread();

                return _selectionMask?.IncludedCount ?? 0;
            }
        }

        public int ExcludedCellCount
        {
            get
            {
                CheckThread();

                return _selectionMask?.ExcludedCount ?? 0;
            }
        }

        public int SelectionUndoCount
        {
            get
            {
                CheckThread();

                return _selectionMask?.UndoCount ?? 0;
            }
        }

        public int SelectionRedoCount
        {
            get
            {
                CheckThread();

                return _selectionMask?.RedoCount ?? 0;
            }
        }

        /// <summary>
        /// False for any cell when there is no mask.
        /// </summary>
        public bool IsIncluded(Vector3Int cell)
        {
            CheckThread();

            return _selectionMask?.IsIncluded(cell) == true;
        }

        /// <summary>
        /// A negative cap throws before anything is touched; otherwise the cap goes straight to the
        /// mask, and with no mask the target is just emptied.
        /// </summary>
        public void CopyExcludedCells(
            List<Vector3Int> target,
            int maximumCells)
        {
            CheckThread();

            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            if (maximumCells < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(maximumCells));
            }

            if (_selectionMask != null)
            {
                _selectionMask.CopyExcludedCells(
                    target,
                    maximumCells);

                return;
            }

            target.Clear();
        }

        /// <summary>
        /// Same contract as CopyExcludedCells, for the kept cells.
        /// </summary>
        public void CopyIncludedCells(
            List<Vector3Int> target,
            int maximumCells)
        {
            CheckThread();

            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            if (maximumCells < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(maximumCells));
            }

            if (_selectionMask != null)
            {
                _selectionMask.CopyIncludedCells(
                    target,
                    maximumCells);

                return;
            }

            target.Clear();
        }

        /// <summary>
        /// Panel variants pass fromPanel, so they work while pointer input is suppressed;
        /// admission, export and mask checks still apply.
        /// </summary>
        public bool TryUndoSelectionFromPanel()
        {
            return ChangeHistory(false, true);
        }

        public bool TryRedoSelectionFromPanel()
        {
            return ChangeHistory(true, true);
        }

        public bool TryResetSelectionFromPanel()
        {
            return ResetSelection(true);
        }

        /// <summary>
        /// Sets the whole box at once from two cells in any order, e.g. (5,2,9) and (1,7,3) give
        /// min (1,2,3) and max (5,7,9).
        /// </summary>
        public bool TrySelectBounds(
            Vector3Int first,
            Vector3Int second)
        {
            CheckThread();

            if (!CheckAdmission() || IsExporting)
            {
                return false;
            }

            Vector3Int min = Vector3Int.Min(first, second);
            Vector3Int max = Vector3Int.Max(first, second);

            // Same bounds keep the current mask with its edits and history; only a change builds a
            // fresh mask from the bounds.
            bool boundsChanged =
                _selectionMask == null ||
                _selectionMask.Min != min ||
                _selectionMask.Max != max;

            IxdeZaDesignSelectionMask replacement =
                _selectionMask;

            // The mask constructor reports an unusable box by ArgumentException; its message
            // becomes the status and no selection state is touched, since the assignments come
            // after.
            try
            {
                if (boundsChanged)
                {
                    replacement =
                        new IxdeZaDesignSelectionMask(
                            min,
                            max);
                }
            }
            catch (ArgumentException exception)
            {
                Status = exception.Message;
                return false;
            }

            // History only counts as reset when an old mask was replaced; a first selection gets
            // the plain message.
            bool resetHistory =
                _selectionMask != null &&
                boundsChanged;

            First = first;
            Second = second;
            _selectionMask = replacement;
            _paintSelection = false;
            // Rebinds the selection to the current context, so later calls in another context
            // cancel it.
            _selectedContext = _context();
            ExportedPath = null;

            Status =
                resetHistory
                    ? "Đã chọn hộp mới; mặt nạ và lịch sử "
                      + "đã được đặt lại."
                    : "Đã chọn hộp tổng thể.";

            return true;
        }

        /// <summary>
        /// Toggles one cell inside the current bounds; the mask decides whether the cell is valid
        /// and whether anything changed, and a false result leaves the status untouched.
        /// </summary>
        public bool TrySetIncluded(
            Vector3Int cell,
            bool value)
        {
            CheckThread();

            if (!CanEditSelection())
            {
                return false;
            }

            if (!_selectionMask.TrySetIncluded(cell, value))
            {
                return false;
            }

            SelectionChanged(
                (value
                    ? "Đã chọn lại ô "
                    : "Đã bỏ ô ")
                + cell);

            return true;
        }

        /// <summary>
        /// Includes a cell that may lie outside the box by growing the box to reach it.
        /// </summary>
        public bool TryIncludeWithExpansion(
            Vector3Int cell,
            Func<Vector3Int, Vector3Int, string> validateBounds)
        {
            CheckThread();

            if (!CanEditSelection())
            {
                return false;
            }

            Vector3Int min = Vector3Int.Min(
                _selectionMask.Min,
                cell);

            Vector3Int max = Vector3Int.Max(
                _selectionMask.Max,
                cell);

            // Inside the current bounds nothing grows, so this is a plain include; validateBounds
            // is not used on this path and may be null.
            if (min == _selectionMask.Min &&
                max == _selectionMask.Max)
            {
                return TrySetIncluded(cell, true);
            }

            // Long arithmetic keeps the span from overflowing for far-apart int coordinates.
            // Example: min.x 0 and max.x 64 give 65 cells and are refused; max.x 63 gives exactly
            // 64 and passes.
            if ((long)max.x - min.x + 1 > 64L
                || (long)max.y - min.y + 1 > 64L
                || (long)max.z - min.z + 1 > 64L)
            {
                Status =
                    "Không thể mở rộng: vùng tối đa "
                    + "64 ô mỗi trục.";

                return false;
            }

            if (validateBounds == null)
            {
                throw new ArgumentNullException(
                    nameof(validateBounds));
            }

            // The mask and its bounds are saved before the external callback so the state can be
            // compared afterwards.
            IxdeZaDesignSelectionMask originalMask =
                _selectionMask;

            Vector3Int originalMin =
                originalMask.Min;

            Vector3Int originalMax =
                originalMask.Max;

            // A non-empty string from the callback is an error shown as status; null or empty
            // means the bounds are accepted.
            string boundsError =
                validateBounds(min, max);
            if (!string.IsNullOrEmpty(
                    boundsError))
            {
                Status = boundsError;
                return false;
            }

            // The callback may have run other code on this thread, so admission, export state and
            // the mask identity and bounds are checked again; any change abandons the expansion
            // without a message.
            if (!CanEditSelection() ||
                    !ReferenceEquals(
                        originalMask,
                        _selectionMask) ||
                    _selectionMask.Min
                        != originalMin ||
                    _selectionMask.Max
                        != originalMax)
            {
                return false;
            }

            if (!_selectionMask.TryExpandAndInclude(
                cell))
            {
                return false;
            }

            // Corners take the grown bounds so BeginExport exports the expanded box.
            First = _selectionMask.Min;
            Second = _selectionMask.Max;

            SelectionChanged(
                "Đã mở rộng hộp; toàn bộ phần mới "
                + "được chọn, ô đã bỏ vẫn giữ");

            return true;
        }

        public bool TryUndoSelection()
        {
            return ChangeHistory(false, false);
        }

        /// <summary>
        /// Paints a dragged box into or out of the mask; adding false subtracts.
        /// </summary>
        public bool TryPaintSelection(
            Vector3Int first,
            Vector3Int second,
            bool adding,
            Func<Vector3Int, Vector3Int, string> validateBounds)
        {
            CheckThread();

            if (!CheckAdmission()
                || IsExporting
                || _inputSuppressed())
            {
                return false;
            }

            Vector3Int cellMin = Vector3Int.Min(
                first,
                second);

            Vector3Int cellMax = Vector3Int.Max(
                first,
                second);

            // The dragged box alone must fit 64 cells per axis before the union is considered.
            if ((long)cellMax.x - cellMin.x + 1 > 64L
                || (long)cellMax.y - cellMin.y + 1 > 64L
                || (long)cellMax.z - cellMin.z + 1 > 64L)
            {
                Status =
                    "Vùng kéo tối đa 64 ô mỗi trục.";

                return false;
            }

            // Subtracting needs kept cells; with no mask or nothing kept it fails with a status
            // message.
            bool emptySubtract =
                !adding &&
                (_selectionMask == null ||
                    _selectionMask.IncludedCount == 0);

            if (emptySubtract)
            {
                Status = "Chưa có ô nào để bớt.";
                return false;
            }

            // Adding to a mask with kept cells takes the union with the drag, adding to an empty
            // or missing mask uses the drag alone, and subtracting keeps the mask bounds; the
            // null-conditional compare is false for a missing mask. Example: kept bounds x 0..10
            // plus a drag x 60..62 give x 0..62, 63 cells; a drag reaching x 64 gives 65 and is
            // refused below.
            Vector3Int min = adding
                ? _selectionMask?.IncludedCount > 0
                    ? Vector3Int.Min(
                        _selectionMask.Min,
                        cellMin)
                    : cellMin
                : _selectionMask.Min;

            Vector3Int max = adding
                ? _selectionMask?.IncludedCount > 0
                    ? Vector3Int.Max(
                        _selectionMask.Max,
                        cellMax)
                    : cellMax
                : _selectionMask.Max;

            if ((long)max.x - min.x + 1 > 64L
                || (long)max.y - min.y + 1 > 64L
                || (long)max.z - min.z + 1 > 64L)
            {
                Status =
                    "Thiết kế tối đa 64 ô mỗi trục.";

                return false;
            }

            if (validateBounds == null)
            {
                throw new ArgumentNullException(
                    nameof(validateBounds));
            }

            IxdeZaDesignSelectionMask
                originalMask = _selectionMask;

            // The context is read before the callback and compared after it; the selection is
            // bound to this earlier value.
            object originalContext = _context();

            string boundsError =
                validateBounds(min, max);
            if (!string.IsNullOrEmpty(boundsError))
            {
                Status = boundsError;
                return false;
            }

            // Anything the callback changed, whether admission, export, input suppression, the
            // mask object or the context, voids the paint without a message.
            if (!CheckAdmission()
                || IsExporting
                || _inputSuppressed()
                || !ReferenceEquals(
                    originalMask,
                    _selectionMask)
                || !Equals(
                    originalContext,
                    _context()))
            {
                return false;
            }

            // With no mask, an empty one anchored at the drag's min cell is painted; it is only
            // stored if the paint reports a change.
            IxdeZaDesignSelectionMask
                target = _selectionMask
                    ?? IxdeZaDesignSelectionMask
                        .CreateEmpty(cellMin);

            if (!target.TryPaintBox(
                    cellMin,
                    cellMax,
                    adding))
            {
                Status = "Vùng chọn không thay đổi.";
                return false;
            }

            // From here the selection is in paint mode, so corners track the mask bounds.
            _selectionMask = target;
            _paintSelection = true;
            _selectedContext = originalContext;
            SyncPaintBounds();

            SelectionChanged(
                adding
                    ? "Đã thêm vùng kéo"
                    : "Đã bớt vùng kéo");

            return true;
        }

        /// <summary>
        /// Paints the whole current box out while staying in paint mode; it works while input is
        /// suppressed and returns false when the paint reports no change.
        /// </summary>
        public bool TryClearPaintSelectionFromPanel()
        {
            CheckThread();

            if (!CanEditSelection(true))
            {
                return false;
            }

            if (!_selectionMask.TryPaintBox(
                    _selectionMask.Min,
                    _selectionMask.Max,
                    false))
            {
                return false;
            }

            _paintSelection = true;
            SyncPaintBounds();

            SelectionChanged("Đã xóa vùng chọn");
            return true;
        }

        /// <summary>
        /// Callers reach this only with a mask present. An empty mask clears both corners, which
        /// makes BeginExport refuse to export.
        /// </summary>
        private void SyncPaintBounds()
        {
            if (_selectionMask.IncludedCount == 0)
            {
                First = Second = null;
                return;
            }

            First = _selectionMask.Min;
            Second = _selectionMask.Max;
        }

        public bool TryRedoSelection()
        {
            return ChangeHistory(true, false);
        }

        /// <summary>
        /// Shared undo and redo. In paint mode corners follow the mask; in corner mode they are
        /// rewritten only when the step moved the bounds, such as undoing an expansion, so picked
        /// corners otherwise stay as picked.
        /// </summary>
        private bool ChangeHistory(
            bool redo,
            bool fromPanel)
        {
            CheckThread();

            if (!CanEditSelection(fromPanel))
            {
                return false;
            }

            Vector3Int oldMin =
                _selectionMask.Min;

            Vector3Int oldMax =
                _selectionMask.Max;

            bool changed = redo
                ? _selectionMask.Redo()
                : _selectionMask.Undo();

            if (!changed)
            {
                return false;
            }

            if (_paintSelection)
            {
                SyncPaintBounds();
            }
            else if (oldMin !=
                        _selectionMask.Min ||
                    oldMax !=
                        _selectionMask.Max)
            {
                First = _selectionMask.Min;
                Second = _selectionMask.Max;
            }

            SelectionChanged(
                redo
                    ? "Đã làm lại chỉnh vùng"
                    : "Đã hoàn tác chỉnh vùng");

            return true;
        }

        public bool TryResetSelection()
        {
            return ResetSelection(false);
        }

        /// <summary>
        /// ResetAll works on the existing mask object, so the selection keeps its bounds and
        /// context binding.
        /// </summary>
        private bool ResetSelection(bool fromPanel)
        {
            CheckThread();

            if (!CanEditSelection(fromPanel))
            {
                return false;
            }

            _selectionMask.ResetAll();

            if (_paintSelection)
            {
                SyncPaintBounds();
            }

            SelectionChanged(
                "Đã chọn lại toàn vùng; "
                + "lịch sử đã được đặt lại");

            return true;
        }

        /// <summary>
        /// CheckAdmission is evaluated first and may call Cancel as a side effect, so a refused
        /// edit can also clear the whole selection.
        /// </summary>
        private bool CanEditSelection(
            bool fromPanel = false)
        {
            return CheckAdmission()
                && !IsExporting
                && (fromPanel || !_inputSuppressed())
                && _selectionMask != null;
        }

        /// <summary>
        /// Every successful edit lands here: corners are synced in paint mode and a stale export
        /// path is dropped before the status shows kept cells over box volume, for example 12/27 in
        /// a 3×3×3 box.
        /// </summary>
        private void SelectionChanged(string message)
        {
            if (_paintSelection)
            {
                SyncPaintBounds();
            }

            ExportedPath = null;

            Status =
                message
                + " • Giữ "
                + IncludedCellCount
                + "/"
                + SelectionVolume
                + " ô.";
        }

        /// <summary>
        /// Button 0 sets the first corner and button 1 the second; other buttons are refused.
        /// Picking a corner always leaves paint mode.
        /// </summary>
        public bool TrySelectCorner(
            int button,
            Vector3Int cell)
        {
            CheckThread();

            if (!CheckAdmission()
                || _inputSuppressed()
                || IsExporting
                || (button != 0 && button != 1))
            {
                return false;
            }

            _selectedContext = _context();
            _paintSelection = false;

            if (button == 0)
            {
                First = cell;
            }
            else
            {
                Second = cell;
            }

            bool replacedSelection =
                false;

            // A box forms only when both corners are set; matching bounds keep the old mask and
            // its history.
            if (First is Vector3Int first
                && Second is Vector3Int second)
            {
                Vector3Int min =
                    Vector3Int.Min(first, second);
                Vector3Int max =
                    Vector3Int.Max(first, second);

                if (_selectionMask == null ||
                    _selectionMask.Min != min ||
                    _selectionMask.Max != max)
                {
                    replacedSelection =
                        _selectionMask != null;

                    try
                    {
                        _selectionMask =
                            new IxdeZaDesignSelectionMask(
                                min,
                                max);
                    }
                    catch (ArgumentException)
                    {
                        // Rejected bounds leave no mask; the status then gets a size notice and
                        // BeginExport will refuse.
                        _selectionMask = null;
                    }
                }
            }

            ExportedPath = null;
            Status =
                "Đã chọn góc "
                + (button + 1)
                + "."
                + (replacedSelection
                    ? " Mặt nạ và lịch sử "
                      + "đã được đặt lại."
                    : "");

            if (First != null &&
                Second != null &&
                _selectionMask == null)
            {
                Status +=
                    " Vùng cần tối đa "
                    + "64 ô mỗi trục.";
            }

            return true;
        }

        /// <summary>
        /// Must precede Tick. Validates name, category and selection, then starts the capture; on
        /// success the controller stays exporting until Tick finishes or something fails.
        /// </summary>
        public bool BeginExport(string name,
            string category, Vector3Int pivot)
        {
            CheckThread();
            if (!CheckAdmission() || IsExporting) return false;
            // Cleared before validation, so a failed begin also drops any earlier export path.
            ExportedPath = null;
            try
            {
                ValidateName(name);
                // Only these four category strings are accepted, compared exactly and
                // case-sensitively.
                if (category != "tree" && category != "house"
                        && category != "road"
                        && category != "structure")
                    throw new ArgumentException("Loại thiết kế không hợp lệ.");
                if (First == null || Second == null)
                    throw new ArgumentException("Cần chọn đủ hai góc.");

                if (_selectionMask == null)
                {
                    throw new ArgumentException(
                        "Vùng cần tối đa 64 ô mỗi trục.");
                }

                if (_selectionMask.IncludedCount == 0)
                {
                    throw new ArgumentException(
                        "Cần giữ ít nhất một ô để xuất.");
                }

                Vector3Int a = Vector3Int.Min(First.Value, Second.Value);
                Vector3Int b = Vector3Int.Max(First.Value, Second.Value);
                // A box with no excluded cells is captured whole; otherwise a snapshot of the
                // included cells is passed along with the box.
                if (_selectionMask.ExcludedCount == 0)
                {
                    _capture.Begin(a, b, pivot);
                }
                else
                {
                    _capture.Begin(
                        a,
                        b,
                        pivot,
                        _selectionMask
                            .SnapshotIncluded());
                }
                // The capture can refuse at once; that is turned into the shared failure path
                // below.
                if (_capture.Status ==
                        VoxelDesignCaptureStatus.Rejected)
                    throw new InvalidOperationException(
                        _capture.Error ?? "Capture bị từ chối.");
                // Name and category are stored only after the capture accepted the start.
                _name = name; _category = category;
                ExportedPath = null;
                IsExporting = true;
                Status = "Đang đọc vùng đã tải...";
                return true;
            }
            catch (Exception exception) when (
                exception is ArgumentException
                || exception is InvalidOperationException
                || exception is VoxelDesignValidationException)
            {
                _capture.Cancel(); IsExporting = false; Status = exception.Message; return false;
            }
        }

        /// <summary>
        /// Drives an export one step per call, so the caller must keep calling it while IsExporting
        /// is true; loss of admission cancels through CheckAdmission.
        /// </summary>
        public void Tick()
        {
            CheckThread();
            if (!CheckAdmission() || !IsExporting) return;
            try
            {
                // Step runs only while scanning; other states fall through to the checks below.
                if (_capture.Status == VoxelDesignCaptureStatus.Scanning)
                    _capture.Step();
                if (_capture.Status == VoxelDesignCaptureStatus.Rejected ||
                        _capture.Status == VoxelDesignCaptureStatus.Cancelled)
                    throw new InvalidOperationException(
                        _capture.Error ?? "Capture đã dừng.");
                Status = "Đã xử lý " + _capture.CapturedCells + " ô.";
                // Until the capture is ready, the call ends after reporting progress.
                if (_capture.Status !=
                        VoxelDesignCaptureStatus.ReadyToComplete)
                    return;
                VoxelDesignDocument document = _capture.Complete(
                    _name, _category);
                // A null document without rejection leaves the export running, so the next Tick
                // tries Complete again.
                if (document == null)
                {
                    if (_capture.Status ==
                            VoxelDesignCaptureStatus.Rejected)
                        throw new InvalidOperationException(
                            _capture.Error ?? "Vùng đã thay đổi.");
                    return;
                }
                byte[] package =
                    VoxelDesignCodec.Encode(document);
                // IsExporting is cleared only after Publish returns, so a failed write goes
                // through the catch, which cancels and clears the path.
                ExportedPath = Publish(package);
                IsExporting = false;
                Status = "Đã xuất: " + ExportedPath;
            }
            catch (Exception exception) when (
                exception is IOException
                || exception is UnauthorizedAccessException
                || exception is ArgumentException
                || exception is InvalidOperationException
                || exception is VoxelDesignValidationException)
            {
                _capture.Cancel(); IsExporting = false;
                ExportedPath = null;
                Status = exception.Message;
            }
        }

        /// <summary>
        /// Full reset of capture, corners, mask, paint mode and context binding; also reached from
        /// CheckAdmission and Dispose, and runs CheckThread itself.
        /// </summary>
        public void Cancel()
        {
            CheckThread();
            _capture.Cancel();
            IsExporting = false;
            First = Second = null;
            _selectedContext = null;
            ExportedPath = null;
            _selectionMask = null;
            _paintSelection = false;
            Status = "Đã hủy chọn vùng.";
        }

        /// <summary>
        /// Public and static so callers can check a name before export. Rules: 1 to 64 characters,
        /// no surrounding whitespace, only letters, digits, space, hyphen and underscore, and no
        /// reserved device name, compared case-insensitively. Example: com3 becomes COM3 and is
        /// refused, while COM10 has five characters and passes.
        /// </summary>
        public static void ValidateName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)
                    || name.Length > 64 ||
                    name != name.Trim())
                throw new ArgumentException(
                    "Tên cần 1–64 ký tự, không có khoảng trắng ở hai đầu.");
            foreach (char character in name)
                if (!char.IsLetterOrDigit(character)
                        && character != ' '
                && character != '-'
                && character != '_')
                    throw new ArgumentException(
                        "Tên chỉ chứa chữ, số, khoảng trắng, dấu - hoặc _.");
            string upper = name.ToUpperInvariant();
            if (upper == "CON" || upper == "PRN"
                    || upper == "AUX" || upper == "NUL"
                    || ((upper.StartsWith("COM", StringComparison.Ordinal)
                    || upper.StartsWith("LPT", StringComparison.Ordinal))
                    && upper.Length == 4
                    && upper[3] >= '0' && upper[3] <= '9'))
                throw new ArgumentException(
                    "Tên trùng tên thiết bị hệ thống.");
        }

        /// <summary>
        /// Writes to a hidden temporary file in the directory, then moves it to name-guid.wndesign,
        /// so the final name appears only after the bytes are flushed to disk. The 32-character
        /// GUID keeps repeated exports of one name apart.
        /// </summary>
        private string Publish(byte[] package)
        {
            Directory.CreateDirectory(_directory);
            string id = Guid.NewGuid()
                .ToString("N");
            string path = Path.Combine(_directory,
                _name + "-" + id + ".wndesign");
            string temporary = Path.Combine(_directory,
                "." + id + ".tmp");
            try
            {
                // CreateNew fails instead of overwriting if the temporary name already exists.
                using (FileStream stream = new FileStream(temporary,
                        FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(package, 0, package.Length);
                    stream.Flush(true);
                }
                File.Move(temporary, path);
                return path;
            }
            finally
            {
                // After a successful move the temporary file is gone; after a failure this removes
                // the partial file, and the original exception still propagates.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Reads the context once per check. Failing admission, a null context, or a context not
        /// equal to the bound one all call Cancel, so the caller sees false and an emptied
        /// selection.
        /// </summary>
        private bool CheckAdmission()
        {
            object context = _context();
            if (!_admitted() || context == null
                || (_selectedContext != null
                    && !Equals(_selectedContext, context)))
            {
                Cancel();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Guards every public entry point: disposal first, then the owning thread captured in the
        /// field initializer.
        /// </summary>
        private void CheckThread()
        {
            if (_disposed) throw new ObjectDisposedException(
                nameof(IxdeZaDesignExtractionController));
            if (Thread.CurrentThread.ManagedThreadId != _ownerThread)
                throw new InvalidOperationException(
                    "Authoring must run on its owning Unity thread.");
        }
        /// <summary>
        /// Cancel runs before the flag is set because Cancel itself calls CheckThread, which would
        /// throw once disposed; disposing from another thread throws there and leaves the
        /// controller undisposed, and a second Dispose returns early.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            Cancel(); _disposed = true;
        }
    }
}
