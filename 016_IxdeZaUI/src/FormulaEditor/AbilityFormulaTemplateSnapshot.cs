/*
 * Holds a read-only source template for the editor, keyed by a content key that must be valid. The
 * name and cells pass through an AbilityFormulaBlueprint built with default ids and revision 0.
 * The stored DisplayName and cells are then read back from that blueprint rather than taken from
 * the raw arguments.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Content;
using IxdeZa.Core.Simulation;

namespace IxdeZa.UI.FormulaEditor
{
    /// <summary>Source template offered by the formula editor.</summary>
    public sealed class AbilityFormulaTemplateSnapshot
    {
        readonly ReadOnlyCollection<AbilityFormulaCell> _cells;

        public AbilityFormulaTemplateSnapshot(
            ContentKey templateKey,
            string displayName,
            IEnumerable<AbilityFormulaCell> cells)
        {
            if (!templateKey.IsValid) throw new ArgumentException("Formula template key must be valid.", "templateKey");
            if (cells == null) throw new ArgumentNullException("cells");
            AbilityFormulaBlueprint template = new AbilityFormulaBlueprint(
                default, default, 0, displayName, cells);
            TemplateKey = templateKey;
            DisplayName = template.DisplayName;
            // Wrapped with Array.AsReadOnly so callers of Cells cannot replace elements.
            _cells = Array.AsReadOnly(AbilityFormulaEditorModel.CopyCells(template.Cells));
        }

        public ContentKey TemplateKey { get; }
        public string DisplayName { get; }
        public IReadOnlyList<AbilityFormulaCell> Cells { get { return _cells; } }
    }
}
