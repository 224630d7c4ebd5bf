using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.FishNet
{
    public static partial class IxdeZaFormulaWireCodec
    {
        /// <summary>
        /// Decodes an edit into the blueprint the authenticated actor asks for, at the formula
        /// revision the client last saw (id 0 asks for a new draft). A progression revision other
        /// than the owner's current one is StaleProgression; an invalid actor, a limit exceeded
        /// (as for snapshots), a template flag that disagrees with the key, or cells the blueprint
        /// refuses are Forged.
        /// </summary>
        public static bool TryDecodeEdit(IxdeZaFormulaEditCommandBroadcast wire, EntityId authenticatedActor,
            ProgressionSnapshot progression, out IxdeZa.Core.Simulation.AbilityFormulaBlueprint command,
            out IxdeZa.Core.Simulation.FormulaAuthorityError error)
        {
            command = null;
            error = IxdeZa.Core.Simulation.FormulaAuthorityError.None;
            if (progression == null || progression.Revision != wire.ExpectedProgressionRevision)
            {
                error = IxdeZa.Core.Simulation.FormulaAuthorityError.StaleProgression;
                return false;
            }
            var cells = wire.Cells ?? Array.Empty<IxdeZaFormulaCellWire>();
            if (!authenticatedActor.IsValid ||
                (wire.DisplayName != null && wire.DisplayName.Length > 128) ||
                (!string.IsNullOrEmpty(wire.SourceTemplateKey) && wire.SourceTemplateKey.Length > 192) || cells.Length > 24 ||
                wire.HasSourceTemplate == string.IsNullOrEmpty(wire.SourceTemplateKey))
            {
                error = IxdeZa.Core.Simulation.FormulaAuthorityError.Forged;
                return false;
            }
            try
            {
                ContentKey? source = wire.HasSourceTemplate ? ContentKey.Parse(wire.SourceTemplateKey) : (ContentKey?)null;
                command = new IxdeZa.Core.Simulation.AbilityFormulaBlueprint(
                    new IxdeZa.Core.Simulation.AbilityFormulaId(wire.FormulaId), authenticatedActor, wire.ExpectedFormulaRevision,
                    wire.DisplayName, DecodeCells(cells), source);
                return true;
            }
            catch (ArgumentException)
            {
                error = IxdeZa.Core.Simulation.FormulaAuthorityError.Forged;
                return false;
            }
        }
    }
}
