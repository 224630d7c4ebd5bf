/*
 * Gives the formula editor its data and commands: the list of drafts, the current editor model and
 * preparation context, selecting or creating a draft, and running editor commands. Selecting or
 * creating a draft returns the editor model the page shows next.
 */
using System.Collections.Generic;
using IxdeZa.UI.FormulaEditor;
using IxdeZa.Core.Simulation;

namespace IxdeZa.UI
{
    public interface IIxdeZaFormulaEditorUiSession : IIxdeZaPlayerUiSession
    {
        IReadOnlyList<IxdeZaFormulaDraftUiSnapshot> CaptureFormulaDraftLibrary();
        AbilityFormulaEditorModel CaptureFormulaEditor();

        /// <summary>
        /// The preparation context the game session projects for the editor.
        /// </summary>
        FormulaPreparationContext CaptureFormulaPreparationContext();
        AbilityFormulaEditorModel SelectFormulaDraft(AbilityFormulaId formulaId);
        AbilityFormulaEditorModel CreateFormulaDraft();
        IxdeZaPlayerUiSubmissionStatus Execute(AbilityFormulaEditorCommand command);
    }
}
