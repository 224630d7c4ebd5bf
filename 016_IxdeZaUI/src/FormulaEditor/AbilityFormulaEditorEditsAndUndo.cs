/*
 * Keeps an ability formula draft as an immutable editor model: every edit, selection change, undo
 * or refresh returns a new model and leaves this one unchanged. Cell edits check the current
 * draft, build a new cell array, and pass through ApplyEdit, which pushes the previous draft and
 * template key onto a bounded undo stack and empties redo. Undo and Redo move states between the
 * two stacks, while CopyTemplate and RefreshCanonical replace the draft and discard both stacks.
 * Every construction re-sorts the catalog, rejects duplicate pieces and, when a preview compiler
 * is present, compiles the new draft into Preview. Selection travels with each model and is
 * dropped when its cell disappears.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.UI.FormulaEditor;

public sealed class AbilityFormulaEditorModel
{
    /// <summary>
    /// Caps the undo and redo stacks separately; AppendBounded drops the oldest entry once a stack
    /// holds this many.
    /// </summary>
    public const int MaximumHistoryDepth = 32;

    /// <summary>
    /// Only Place checks this limit; drafts supplied by CopyTemplate or RefreshCanonical are taken
    /// as given.
    /// </summary>
    private const int MaximumDraftCells = 24;

    private readonly ReadOnlyCollection<AbilityFormulaPieceCatalogEntry> _catalog;
    /// <summary>
    /// Oldest state sits at index 0 and the most recent at the end, so Undo reads the last element;
    /// _redo uses the same order.
    /// </summary>
    private readonly EditorState[] _undo;
    private readonly EditorState[] _redo;
    /// <summary>
    /// May be null, in which case Preview is null and SelectDiagnostic always throws.
    /// </summary>
    private readonly Func<AbilityFormulaBlueprint, FormulaCompileResult> _previewCompiler;

    private AbilityFormulaEditorModel(
        AbilityFormulaBlueprint draft,
        IEnumerable<AbilityFormulaPieceCatalogEntry> catalog,
        FormulaBudget budget,
        Func<AbilityFormulaBlueprint, FormulaCompileResult> previewCompiler,
        uint progressionRevision,
        uint loadoutRevision,
        ContentKey sourceTemplateKey,
        EditorState[] undo,
        EditorState[] redo,
        FormulaCoordinate? selectedCoordinate,
        int selectedDiagnosticIndex)
    {
        Draft = draft ?? throw new ArgumentNullException(nameof(draft));
        if (catalog is null)
        {
            throw new ArgumentNullException(nameof(catalog));
        }

        // Sorting by category, name key and then piece gives a fixed catalog order whatever order
        // the caller supplied.
        var sortedCatalog = new System.Collections.Generic.List<AbilityFormulaPieceCatalogEntry>(catalog);
        sortedCatalog.Sort(CompareCatalogEntries);
        var catalogSnapshot = sortedCatalog.ToArray();
        // After sorting, any repeated piece is rejected, which lets TryGetCatalogEntry stop at the
        // first match.
        var seenPieces = new System.Collections.Generic.HashSet<ContentHandle>();
        for (var index = 0; index < catalogSnapshot.Length; index++)
        {
            if (!seenPieces.Add(catalogSnapshot[index].Piece))
            {
                throw new ArgumentException(
                    $"Formula piece '{catalogSnapshot[index].Piece}' is duplicated in the editor catalog.",
                    nameof(catalog));
            }
        }

        _catalog = Array.AsReadOnly(catalogSnapshot);
        Budget = budget;
        _previewCompiler = previewCompiler;
        ProgressionRevision = progressionRevision;
        LoadoutRevision = loadoutRevision;
        SourceTemplateKey = sourceTemplateKey;
        // A null history is treated as empty, so CanUndo and CanRedo stay false.
        _undo = undo ?? Array.Empty<EditorState>();
        _redo = redo ?? Array.Empty<EditorState>();
        SelectedCoordinate = selectedCoordinate;
        SelectedDiagnosticIndex = selectedDiagnosticIndex;
        // Runs on every construction, including pure selection changes, because New always goes
        // through this constructor.
        Preview = _previewCompiler?.Invoke(Draft);
    }

    public AbilityFormulaBlueprint Draft { get; }
    public IReadOnlyList<AbilityFormulaPieceCatalogEntry> Catalog => _catalog;
    public FormulaBudget Budget { get; }
    public FormulaCompileResult Preview { get; }
    public uint ProgressionRevision { get; }
    public uint LoadoutRevision { get; }
    public ContentKey SourceTemplateKey { get; }
    public FormulaCoordinate? SelectedCoordinate { get; }
    public int SelectedDiagnosticIndex { get; }
    public bool CanUndo => _undo.Length > 0;
    public bool CanRedo => _redo.Length > 0;

    /// <summary>
    /// Starts a blank draft with a default id, revision 0 and no cells, no source template, empty
    /// histories, and no selected diagnostic (-1).
    /// </summary>
    public static AbilityFormulaEditorModel Create(
        EntityId owner,
        IEnumerable<AbilityFormulaPieceCatalogEntry> catalog,
        FormulaBudget budget,
        Func<AbilityFormulaBlueprint, FormulaCompileResult> previewCompiler = null,
        string displayName = "",
        uint progressionRevision = 0,
        uint loadoutRevision = 0)
    {
        if (!owner.IsValid)
        {
            throw new ArgumentException("Formula editor owner must be valid.", nameof(owner));
        }

        return new AbilityFormulaEditorModel(
            new AbilityFormulaBlueprint(default, owner, 0, displayName, Array.Empty<AbilityFormulaCell>(), null),
            catalog,
            budget,
            previewCompiler,
            progressionRevision,
            loadoutRevision,
            default,
            Array.Empty<EditorState>(),
            Array.Empty<EditorState>(),
            null,
            -1);
    }

    /// <summary>
    /// Linear scan over the sorted catalog; the duplicate check in the constructor means at most
    /// one entry can match.
    /// </summary>
    public bool TryGetCatalogEntry(ContentHandle piece, out AbilityFormulaPieceCatalogEntry entry)
    {
        for (var index = 0; index < _catalog.Count; index++)
        {
            if (_catalog[index].Piece != piece)
            {
                continue;
            }

            entry = _catalog[index];
            return true;
        }

        entry = default;
        return false;
    }

    /// <summary>
    /// Checks run in this order: piece in catalog, learned, rotation in range, target cell free,
    /// draft not full. The new cell is appended after the existing ones and becomes the selection.
    /// </summary>
    public AbilityFormulaEditorModel Place(
        ContentHandle piece,
        FormulaCoordinate coordinate,
        byte quarterTurns = 0,
        int literalValue = 0)
    {
        if (!TryGetCatalogEntry(piece, out var catalogEntry))
        {
            throw new ArgumentException($"Formula piece '{piece}' is not present in the editor catalog.", nameof(piece));
        }

        if (!catalogEntry.IsLearned)
        {
            throw new FormulaPieceLockedException(piece, catalogEntry.LockedReasonTextKey);
        }

        // Rotations are stored as 0 to 3 quarter turns; Place rejects anything larger rather than
        // wrapping it the way Rotate does.
        if (quarterTurns > 3)
        {
            throw new ArgumentOutOfRangeException(nameof(quarterTurns));
        }

        if (TryFindCell(Draft.Cells, coordinate, out _, out _))
        {
            throw new InvalidOperationException($"Formula cell {coordinate} is occupied.");
        }

        // With 24 cells already placed, a 25th placement throws here before any array is built.
        if (Draft.Cells.Count >= MaximumDraftCells)
        {
            throw new InvalidOperationException(
                $"Formula draft cannot exceed {MaximumDraftCells} occupied cells.");
        }

        var existingCount = Draft.Cells.Count;
        var cells = new AbilityFormulaCell[existingCount + 1];
        for (var index = 0; index < existingCount; index++)
        {
            cells[index] = Draft.Cells[index];
        }

        cells[existingCount] = new AbilityFormulaCell(coordinate, piece, quarterTurns, literalValue);
        return ApplyEdit(CreateDraft(cells: cells), coordinate);
    }

    /// <summary>
    /// Moves a cell by rewriting its coordinate in place, so it keeps its position in the cell
    /// list.
    /// </summary>
    public AbilityFormulaEditorModel Move(FormulaCoordinate source, FormulaCoordinate destination)
    {
        if (!TryFindCell(Draft.Cells, source, out var sourceIndex, out var sourceCell))
        {
            throw new InvalidOperationException($"Formula cell {source} is empty.");
        }

        // The source is checked first, so moving an empty cell onto itself still throws; an
        // occupied cell moved onto itself only changes selection and adds no undo entry.
        if (source == destination)
        {
            return SelectCell(source);
        }

        if (TryFindCell(Draft.Cells, destination, out _, out _))
        {
            throw new InvalidOperationException($"Formula cell {destination} is occupied.");
        }

        var cells = CopyCells(Draft.Cells);
        cells[sourceIndex] = new AbilityFormulaCell(
            destination,
            sourceCell.Piece,
            sourceCell.QuarterTurns,
            sourceCell.LiteralValue);
        return ApplyEdit(CreateDraft(cells: cells), destination);
    }

    /// <summary>
    /// The turn count wraps modulo 4; for example, a cell at 3 turns rotated by 1 gives (3 + 1) % 4
    /// = 0, and rotating by 255 from 3 gives 258 % 4 = 2.
    /// </summary>
    public AbilityFormulaEditorModel Rotate(FormulaCoordinate coordinate, byte quarterTurnsClockwise = 1)
    {
        if (!TryFindCell(Draft.Cells, coordinate, out var index, out var cell))
        {
            throw new InvalidOperationException($"Formula cell {coordinate} is empty.");
        }

        var cells = CopyCells(Draft.Cells);
        var quarterTurns = (byte)((cell.QuarterTurns + quarterTurnsClockwise) % 4);
        cells[index] = new AbilityFormulaCell(
            cell.Coordinate,
            cell.Piece,
            quarterTurns,
            cell.LiteralValue);
        return ApplyEdit(CreateDraft(cells: cells), coordinate);
    }

    /// <summary>
    /// Setting a cell's literal to the value it already holds only selects the cell, so no undo
    /// entry is recorded.
    /// </summary>
    public AbilityFormulaEditorModel Configure(FormulaCoordinate coordinate, int literalValue)
    {
        if (!TryFindCell(Draft.Cells, coordinate, out var index, out var cell))
        {
            throw new InvalidOperationException($"Formula cell {coordinate} is empty.");
        }

        if (cell.LiteralValue == literalValue)
        {
            return SelectCell(coordinate);
        }

        var cells = CopyCells(Draft.Cells);
        cells[index] = new AbilityFormulaCell(
            cell.Coordinate,
            cell.Piece,
            cell.QuarterTurns,
            literalValue);
        return ApplyEdit(CreateDraft(cells: cells), coordinate);
    }

    /// <summary>
    /// Builds the remaining cells in their original order and clears the selection, since the
    /// removed coordinate no longer holds a cell.
    /// </summary>
    public AbilityFormulaEditorModel Delete(FormulaCoordinate coordinate)
    {
        if (!TryFindCell(Draft.Cells, coordinate, out _, out _))
        {
            throw new InvalidOperationException($"Formula cell {coordinate} is empty.");
        }

        var filteredCells = new System.Collections.Generic.List<AbilityFormulaCell>(Draft.Cells.Count);
        for (var index = 0; index < Draft.Cells.Count; index++)
        {
            var cellToKeep = Draft.Cells[index];
            if (cellToKeep.Coordinate != coordinate)
            {
                filteredCells.Add(cellToKeep);
            }
        }

        var cells = filteredCells.ToArray();
        return ApplyEdit(CreateDraft(cells: cells), null);
    }

    /// <summary>
    /// A null name makes CreateDraft keep the current name, so the comparison matches and this same
    /// instance is returned with history untouched.
    /// </summary>
    public AbilityFormulaEditorModel Rename(string displayName)
    {
        var renamedDraft = CreateDraft(displayName: displayName);
        if (renamedDraft.DisplayName == Draft.DisplayName)
        {
            return this;
        }

        // The existing selection is kept because renaming does not change any cell.
        return ApplyEdit(renamedDraft, SelectedCoordinate);
    }

    /// <summary>
    /// Starts a fresh draft from the template with a default id and revision 0 but the current
    /// owner, records the template key, and empties both histories so undo cannot reach drafts from
    /// before the copy.
    /// </summary>
    public AbilityFormulaEditorModel CopyTemplate(AbilityFormulaTemplateSnapshot template)
    {
        if (template is null)
        {
            throw new ArgumentNullException(nameof(template));
        }

        var copiedDraft = new AbilityFormulaBlueprint(
            default,
            Draft.Owner,
            0,
            template.DisplayName,
            template.Cells,
            null);
        return New(
            copiedDraft,
            template.TemplateKey,
            Array.Empty<EditorState>(),
            Array.Empty<EditorState>(),
            null,
            -1,
            ProgressionRevision,
            LoadoutRevision);
    }

    /// <summary>
    /// Does not check that the coordinate holds a cell, and resets the diagnostic index to -1;
    /// history is carried over unchanged.
    /// </summary>
    public AbilityFormulaEditorModel SelectCell(FormulaCoordinate coordinate)
    {
        return New(
            Draft,
            SourceTemplateKey,
            _undo,
            _redo,
            coordinate,
            -1,
            ProgressionRevision,
            LoadoutRevision);
    }

    /// <summary>
    /// The index must fall within the current preview's diagnostics; the selection then jumps to
    /// that diagnostic's coordinate.
    /// </summary>
    public AbilityFormulaEditorModel SelectDiagnostic(int diagnosticIndex)
    {
        if (Preview is null ||
            diagnosticIndex < 0 ||
            diagnosticIndex >= Preview.Diagnostics.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(diagnosticIndex));
        }

        return New(
            Draft,
            SourceTemplateKey,
            _undo,
            _redo,
            Preview.Diagnostics[diagnosticIndex].Coordinate,
            diagnosticIndex,
            ProgressionRevision,
            LoadoutRevision);
    }

    /// <summary>
    /// The current state goes onto redo before the restored one takes over; selection survives only
    /// if the restored draft has a cell at that coordinate.
    /// </summary>
    public AbilityFormulaEditorModel Undo()
    {
        if (!CanUndo)
        {
            throw new InvalidOperationException("Formula editor has no undo state.");
        }

        var restored = _undo[^1];
        var newUndo = PopLastState(_undo);
        var newRedo = AppendBounded(_redo, CaptureState());
        var selection = KeepSelection(restored.Draft, SelectedCoordinate);
        return New(
            restored.Draft,
            restored.SourceTemplateKey,
            newUndo,
            newRedo,
            selection,
            -1,
            ProgressionRevision,
            LoadoutRevision);
    }

    /// <summary>
    /// Mirrors Undo: the current state is pushed onto the undo stack, bounded as usual.
    /// </summary>
    public AbilityFormulaEditorModel Redo()
    {
        if (!CanRedo)
        {
            throw new InvalidOperationException("Formula editor has no redo state.");
        }

        var restored = _redo[^1];
        var newRedo = PopLastState(_redo);
        var newUndo = AppendBounded(_undo, CaptureState());
        var selection = KeepSelection(restored.Draft, SelectedCoordinate);
        return New(
            restored.Draft,
            restored.SourceTemplateKey,
            newUndo,
            newRedo,
            selection,
            -1,
            ProgressionRevision,
            LoadoutRevision);
    }

    /// <summary>
    /// A rejection is handled exactly like a refresh with the server's draft and revisions.
    /// </summary>
    public AbilityFormulaEditorModel ApplyServerRejection(
        AbilityFormulaEditorServerRejection rejection)
    {
        return RefreshCanonical(
            rejection.AuthoritativeDraft,
            rejection.ProgressionRevision,
            rejection.LoadoutRevision);
    }

    /// <summary>
    /// Accepts only a draft with a valid id, a nonzero revision and the same owner. It keeps the
    /// current template key and clears both histories, so no local edit can be undone over the
    /// server's version.
    /// </summary>
    public AbilityFormulaEditorModel RefreshCanonical(
        AbilityFormulaBlueprint authoritativeDraft,
        uint progressionRevision,
        uint loadoutRevision)
    {
        if (authoritativeDraft is null)
        {
            throw new ArgumentNullException(nameof(authoritativeDraft));
        }

        if (!authoritativeDraft.Id.IsValid || authoritativeDraft.Revision == 0)
        {
            throw new ArgumentException("Authoritative formula identity and revision must be valid.", nameof(authoritativeDraft));
        }

        if (authoritativeDraft.Owner != Draft.Owner)
        {
            throw new ArgumentException("Authoritative formula owner does not match the editor owner.", nameof(authoritativeDraft));
        }

        var selection = KeepSelection(authoritativeDraft, SelectedCoordinate);
        return New(
            authoritativeDraft,
            SourceTemplateKey,
            Array.Empty<EditorState>(),
            Array.Empty<EditorState>(),
            selection,
            -1,
            progressionRevision,
            loadoutRevision);
    }

    /// <summary>
    /// Any new edit empties redo, since the undone states no longer follow from the new draft.
    /// </summary>
    private AbilityFormulaEditorModel ApplyEdit(AbilityFormulaBlueprint edited, FormulaCoordinate? selection)
    {
        var undo = AppendBounded(_undo, CaptureState());
        return New(
            edited,
            SourceTemplateKey,
            undo,
            Array.Empty<EditorState>(),
            selection,
            -1,
            ProgressionRevision,
            LoadoutRevision);
    }

    /// <summary>
    /// Carries the catalog, budget and preview compiler forward; the constructor re-sorts and
    /// re-checks the catalog each time.
    /// </summary>
    private AbilityFormulaEditorModel New(
        AbilityFormulaBlueprint draft,
        ContentKey sourceTemplateKey,
        EditorState[] undo,
        EditorState[] redo,
        FormulaCoordinate? selectedCoordinate,
        int selectedDiagnosticIndex,
        uint progressionRevision,
        uint loadoutRevision)
    {
        return new AbilityFormulaEditorModel(
            draft,
            _catalog,
            Budget,
            _previewCompiler,
            progressionRevision,
            loadoutRevision,
            sourceTemplateKey,
            undo,
            redo,
            selectedCoordinate,
            selectedDiagnosticIndex);
    }

    /// <summary>
    /// Null arguments keep the current name or cells; id, owner and revision always come from the
    /// current draft.
    /// </summary>
    private AbilityFormulaBlueprint CreateDraft(
        string displayName = null,
        IEnumerable<AbilityFormulaCell> cells = null)
    {
        return new AbilityFormulaBlueprint(
            Draft.Id,
            Draft.Owner,
            Draft.Revision,
            displayName ?? Draft.DisplayName,
            cells ?? Draft.Cells,
            null);
    }

    private EditorState CaptureState()
    {
        return new EditorState(Draft, SourceTemplateKey);
    }

    /// <summary>
    /// Drops the most recent entry; a one-entry history becomes the shared empty array.
    /// </summary>
    private static EditorState[] PopLastState(EditorState[] history)
    {
        var retainedCount = history.Length - 1;
        if (retainedCount <= 0)
        {
            return Array.Empty<EditorState>();
        }

        var retained = new EditorState[retainedCount];
        Array.Copy(history, 0, retained, 0, retainedCount);
        return retained;
    }

    /// <summary>
    /// Returns a fresh array that edits can overwrite without touching the current draft's cell
    /// list.
    /// </summary>
    internal static AbilityFormulaCell[] CopyCells(IReadOnlyList<AbilityFormulaCell> source)
    {
        if (source.Count == 0)
        {
            return Array.Empty<AbilityFormulaCell>();
        }

        var copy = new AbilityFormulaCell[source.Count];
        for (var index = 0; index < copy.Length; index++)
        {
            copy[index] = source[index];
        }

        return copy;
    }

    /// <summary>
    /// Orders by category, then name key, then piece, so two entries compare equal only when all
    /// three match.
    /// </summary>
    private static int CompareCatalogEntries(
        AbilityFormulaPieceCatalogEntry left,
        AbilityFormulaPieceCatalogEntry right)
    {
        var category = left.Category.CompareTo(right.Category);
        if (category != 0)
        {
            return category;
        }

        var name = left.NameTextKey.CompareTo(right.NameTextKey);
        return name != 0 ? name : left.Piece.CompareTo(right.Piece);
    }

    /// <summary>
    /// Keeps at most 31 older states plus the new one. For example, with 32 states, retainedCount
    /// is 31, copying starts at index 1, the oldest state is dropped and the result again holds 32.
    /// </summary>
    private static EditorState[] AppendBounded(EditorState[] history, EditorState state)
    {
        var retainedCount = Math.Min(history.Length, MaximumHistoryDepth - 1);
        var next = new EditorState[retainedCount + 1];
        if (retainedCount > 0)
        {
            Array.Copy(history, history.Length - retainedCount, next, 0, retainedCount);
        }

        next[^1] = state;
        return next;
    }

    /// <summary>
    /// Used whenever the draft is swapped wholesale, so the selection never points at a coordinate
    /// with no cell.
    /// </summary>
    private static FormulaCoordinate? KeepSelection(AbilityFormulaBlueprint draft, FormulaCoordinate? selection)
    {
        if (!selection.HasValue)
        {
            return null;
        }

        if (!TryFindCell(draft.Cells, selection.Value, out _, out _))
        {
            return null;
        }

        return selection;
    }

    /// <summary>
    /// Returns the first cell at the coordinate, with index -1 and a default cell when none is
    /// found.
    /// </summary>
    private static bool TryFindCell(
        IReadOnlyList<AbilityFormulaCell> cells,
        FormulaCoordinate coordinate,
        out int index,
        out AbilityFormulaCell cell)
    {
        for (var cellIndex = 0; cellIndex < cells.Count; cellIndex++)
        {
            if (cells[cellIndex].Coordinate != coordinate)
            {
                continue;
            }

            index = cellIndex;
            cell = cells[cellIndex];
            return true;
        }

        index = -1;
        cell = default;
        return false;
    }

    /// <summary>
    /// One history entry: a draft together with the template key it came from, so undo also
    /// restores the template link.
    /// </summary>
    private readonly struct EditorState
    {
        public EditorState(AbilityFormulaBlueprint draft, ContentKey sourceTemplateKey)
        {
            Draft = draft;
            SourceTemplateKey = sourceTemplateKey;
        }

        public AbilityFormulaBlueprint Draft { get; }
        public ContentKey SourceTemplateKey { get; }
    }
}
