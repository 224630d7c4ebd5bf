/*
 * Checks that keyboard movement on the formula board follows the on-screen layout. The test
 * compiles an editor model against the test pack with an empty piece catalog and binds it to a
 * board of fixed size. It then sends Up and Down commands. Up must move the keyboard coordinate to
 * the row drawn higher on screen, and Down must bring it back to the origin.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Tests.Simulation;
using IxdeZa.UI.FormulaEditor;
using UnityEngine;
using Xunit;

namespace IxdeZa.Tests.UI
{
    [Collection("UnityEngine")]
    public sealed class FormulaBoardArrowKeyTests
    {
        [Fact]
        public void TheUpArrowMovesTheCursorToTheCellDrawnAbove()
        {
            EngineLoop.Reset();
            ActiveWorldPackSet pack = TestPack.Enable();
            var progressions = new ProgressionStore();
            progressions.Create(new EntityId(1), 0);
            // The snapshot is read right after Create, so the null-forgiving use below relies on
            // that lookup having succeeded.
            progressions.TryGetSnapshot(new EntityId(1), out var progression);
            var budget = new FormulaBudget(24, 9, 9, 1000, 100_000);
            var context = new FormulaCompileContext(pack, progression!, budget, AllowAllFormulaDomainPolicy.Instance);
            AbilityFormulaEditorModel model = AbilityFormulaEditorModel.Create(new EntityId(1),
                Array.Empty<AbilityFormulaPieceCatalogEntry>(), budget, draft => AbilityFormulaCompiler.Compile(draft, context), "arrows");
            var board = new GameObject("Board", typeof(RectTransform), typeof(AbilityFormulaEditorView));
            ((RectTransform)board.transform).sizeDelta = new Vector2(1600f, 1000f);
            var view = board.GetComponent<AbilityFormulaEditorView>();
            // Binding uses a palette projected with no content keys, and a text resolver that just
            // returns each key's own value.
            view.Bind(model, AbilityFormulaPiecePalette.Project(pack, Array.Empty<ContentKey>()), key => key.Value);

            view.HandleKeyboardCommand(AbilityFormulaEditorKeyboardCommand.Up);

            // From (0, 0), Up yields (0, 1).
            Assert.Equal(new FormulaCoordinate(0, 1), view.KeyboardCoordinate);
            // Anchored y grows upward, so the test expects cell 9 to sit above cell 0, matching Up
            // moving to the row above.
            Assert.True(view.Cells[9].anchoredPosition.y > view.Cells[0].anchoredPosition.y);
            view.HandleKeyboardCommand(AbilityFormulaEditorKeyboardCommand.Down);
            Assert.Equal(new FormulaCoordinate(0, 0), view.KeyboardCoordinate);
        }
    }
}
