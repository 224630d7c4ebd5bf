/*
 * Tests the formula editor model against a small pack. The pack defines a health stat and three
 * pieces: a caster selector with an east entity output, a heal action with a west entity input
 * tied to health, and a second selector that the catalog marks as locked. Editor wires the model's
 * compile callback to the core compiler, so the Preview after each Place, Rotate or Undo comes
 * from a real compile. Each of these calls returns a model that the next call chains from. The
 * earlier model stays usable, as the undo test shows.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Tests.Simulation;
using IxdeZa.UI.FormulaEditor;
using Xunit;

namespace IxdeZa.Tests.UI
{
    /// <summary>
    /// This class has no Unity collection attribute because it only exercises the model and
    /// compiler, never engine objects.
    /// </summary>
    public sealed class FormulaEditorModelTests
    {
        static readonly EntityId Owner = new(1);
        /// <summary>
        /// Left and Right are neighbours on row 0. A piece on Left with an east port therefore
        /// faces a piece on Right with a west port.
        /// </summary>
        static readonly FormulaCoordinate Left = new(0, 0), Right = new(1, 0);

        /// <summary>
        /// The health stat is declared with three numbers (0, 100, 100) that stay as written. The
        /// heal piece's west entity input is marked with two true flags, while the selectors' east
        /// outputs are marked false.
        /// </summary>
        static ActiveWorldPackSet Pack() => TestPack.Enable(new WorldPackDefinition(TestPack.Manifest(),
            new[]
            {
                TestPack.Declare("stat/health", ContentKind.Stat),
                TestPack.Declare("piece/caster", ContentKind.AbilityFormulaPiece),
                TestPack.Declare("piece/heal", ContentKind.AbilityFormulaPiece, TestPack.Key("stat/health")),
                TestPack.Declare("piece/locked", ContentKind.AbilityFormulaPiece),
            },
            stats: new[] { new WorldStatDefinition(TestPack.Key("stat/health"), 0, 100, 100) },
            formulaPieces: new[]
            {
                new AbilityFormulaPieceDefinition(TestPack.Key("piece/caster"), FormulaPieceCategory.Selector, FormulaOpcode.SelectCaster,
                    new[] { new FormulaPortDefinition(FormulaDirection.East, FormulaValueType.Entity, false, false) }, 0, 0, Array.Empty<ContentKey>()),
                new AbilityFormulaPieceDefinition(TestPack.Key("piece/heal"), FormulaPieceCategory.Action, FormulaOpcode.ApplyHeal,
                    new[] { new FormulaPortDefinition(FormulaDirection.West, FormulaValueType.Entity, true, true) }, 1, 20, Array.Empty<ContentKey>(),
                    TestPack.Key("stat/health")),
                new AbilityFormulaPieceDefinition(TestPack.Key("piece/locked"), FormulaPieceCategory.Selector, FormulaOpcode.SelectCaster,
                    new[] { new FormulaPortDefinition(FormulaDirection.East, FormulaValueType.Entity, false, false) }, 0, 0, Array.Empty<ContentKey>()),
            }));

        static AbilityFormulaEditorModel Editor(ActiveWorldPackSet pack)
        {
            var progressions = new ProgressionStore();
            progressions.Create(Owner, 0);
            // Owner's progression is created at 0 and read back at once. The null-forgiving
            // operator below depends on that lookup succeeding.
            progressions.TryGetSnapshot(Owner, out var progression);
            var budget = new FormulaBudget(24, 9, 9, 1000, 100_000);
            var context = new FormulaCompileContext(pack, progression!, budget, AllowAllFormulaDomainPolicy.Instance);
            // Catalog entries resolve their piece handles from the pack. Only the third entry is
            // passed false, and it carries the reason key that the locked-piece test expects back.
            var catalog = new[]
            {
                new AbilityFormulaPieceCatalogEntry(pack.Handle("piece/caster"), TestPack.Key("text/caster"), FormulaPieceCategory.Selector, true),
                new AbilityFormulaPieceCatalogEntry(pack.Handle("piece/heal"), TestPack.Key("text/heal"), FormulaPieceCategory.Action, true),
                new AbilityFormulaPieceCatalogEntry(pack.Handle("piece/locked"), TestPack.Key("text/locked"), FormulaPieceCategory.Selector, false, TestPack.Key("text/why")),
            };
            // The compile callback captures the context built above, so Preview reflects this
            // pack, this progression and this budget.
            return AbilityFormulaEditorModel.Create(Owner, catalog, budget, draft => AbilityFormulaCompiler.Compile(draft, context), "mend");
        }

        [Fact]
        public void PlacedPiecesWithFacingPortsCompileThroughTheCoreCompiler()
        {
            ActiveWorldPackSet pack = Pack();
            AbilityFormulaEditorModel model = Editor(pack)
                .Place(pack.Handle("piece/caster"), Left)
                .Place(pack.Handle("piece/heal"), Right, literalValue: 10);

            // The caster's east output feeds the heal's west input, so the two-cell draft compiles
            // as valid.
            Assert.True(model.Preview.IsValid);
            Assert.Equal(2, model.Draft.Cells.Count);
            // Selection follows the most recent Place, which here is the heal piece on Right.
            Assert.Equal(Right, model.SelectedCoordinate);
        }

        [Fact]
        public void AnUnconnectedInputIsShownInvalidAndUndoRestoresTheValidDraft()
        {
            ActiveWorldPackSet pack = Pack();
            AbilityFormulaEditorModel valid = Editor(pack)
                .Place(pack.Handle("piece/caster"), Left)
                .Place(pack.Handle("piece/heal"), Right, literalValue: 10);

            // Rotating the caster on Left by 2 turns its output away from the heal piece, so the
            // heal input no longer receives anything.
            AbilityFormulaEditorModel turned = valid.Rotate(Left, 2);

            Assert.False(turned.Preview.IsValid);
            // The compiler reports the unfed heal input as MissingInput in the preview
            // diagnostics.
            Assert.Contains(turned.Preview.Diagnostics, d => d.Code == FormulaDiagnosticCode.MissingInput);
            // Undo on the rotated model brings back the valid draft from before the rotation.
            Assert.True(turned.Undo().Preview.IsValid);
        }

        [Fact]
        public void ALockedPieceAndAnOccupiedCellAreRefused()
        {
            ActiveWorldPackSet pack = Pack();
            AbilityFormulaEditorModel model = Editor(pack).Place(pack.Handle("piece/caster"), Left);

            // The locked-piece exception carries the reason text key taken from the catalog entry.
            var locked = Assert.Throws<FormulaPieceLockedException>(() => model.Place(pack.Handle("piece/locked"), Right));
            Assert.Equal(TestPack.Key("text/why"), locked.ReasonTextKey);
            // Placing onto Left is refused even though the heal piece is unlocked, because the
            // caster already occupies that cell.
            Assert.Throws<InvalidOperationException>(() => model.Place(pack.Handle("piece/heal"), Left));
        }
    }
}
