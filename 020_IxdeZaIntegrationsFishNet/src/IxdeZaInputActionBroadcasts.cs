/*
 * Carries formula edit results and formula snapshots over FishNet broadcasts. Cells are converted
 * between their wire form and AbilityFormulaCell field by field. TryDecodeSnapshot validates a
 * snapshot broadcast before building an AbilityFormulaBlueprint owned by the authenticated actor.
 */
using System;
using FishNet.Broadcast;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.FishNet
{
    /// <summary>
    /// Result of one formula edit, carrying success, error and revision together with an owner
    /// snapshot.
    /// </summary>
    public struct IxdeZaFormulaEditResultBroadcast:IBroadcast
    {
        public ulong RequestId;
        public byte TransportStatus;
        public bool Success;
        public ulong FormulaId;
        public uint NewRevision;
        public IxdeZa.Core.Simulation.FormulaAuthorityError Error;
        public IxdeZaFormulaOwnerSnapshotBroadcast OwnerSnapshot;
        /// <summary>
        /// Alias of NewRevision: setting either name changes the same field.
        /// </summary>
        public uint FormulaRevision { get => NewRevision; set => NewRevision = value; }
    }

    public static partial class IxdeZaFormulaWireCodec
    {
        internal static IxdeZa.Core.Simulation.AbilityFormulaCell[] DecodeCells(IxdeZaFormulaCellWire[] wireCells)
        {
            // Null and empty input both yield an empty array rather than null, and EncodeCells
            // below does the same.
            if(wireCells==null||wireCells.Length==0)return Array.Empty<IxdeZa.Core.Simulation.AbilityFormulaCell>();
            var decoded=new IxdeZa.Core.Simulation.AbilityFormulaCell[wireCells.Length];
            for(int i=0;i<wireCells.Length;i++)
            {
                var wire=wireCells[i];
                decoded[i]=new IxdeZa.Core.Simulation.AbilityFormulaCell(
                    new IxdeZa.Core.Simulation.FormulaCoordinate(wire.X,wire.Y),
                    new ContentHandle(wire.PieceHandle),
                    wire.QuarterTurns,wire.LiteralValue);
            }
            return decoded;
        }
        internal static IxdeZaFormulaCellWire[] EncodeCells(System.Collections.Generic.IReadOnlyList<IxdeZa.Core.Simulation.AbilityFormulaCell> cells)
        {
            if(cells==null||cells.Count==0)return Array.Empty<IxdeZaFormulaCellWire>();
            var wireCells=new IxdeZaFormulaCellWire[cells.Count];
            for(int i=0;i<cells.Count;i++)
            {
                var cell=cells[i];
                wireCells[i]=new IxdeZaFormulaCellWire{X=cell.Coordinate.X,Y=cell.Coordinate.Y,
                    PieceHandle=cell.Piece.Value,QuarterTurns=cell.QuarterTurns,LiteralValue=cell.LiteralValue};
            }
            return wireCells;
        }
        /// <summary>
        /// Returns false, with blueprint left null, for a zero formula id, a zero revision or an
        /// invalid actor. It also returns false for any ArgumentException thrown while parsing the
        /// template key or building the blueprint.
        /// </summary>
        public static bool TryDecodeSnapshot(IxdeZaFormulaSourceSnapshotBroadcast wire,EntityId authenticatedActor,
            out IxdeZa.Core.Simulation.AbilityFormulaBlueprint blueprint)
        {blueprint=null;if(wire.FormulaId==0||wire.FormulaRevision==0||!authenticatedActor.IsValid)return false;try
        {
            var cells=wire.Cells??Array.Empty<IxdeZaFormulaCellWire>();
            // Limits: the display name may have up to 128 characters, the template key up to 192,
            // and there may be at most 24 cells. A null Cells array counts as zero cells.
            if((wire.DisplayName!=null&&wire.DisplayName.Length>128)||
                (!string.IsNullOrEmpty(wire.SourceTemplateKey)&&wire.SourceTemplateKey.Length>192)||cells.Length>24)return false;
            // HasSourceTemplate must agree with whether a key is present, so a flag without a key,
            // or a key without the flag, is rejected.
            if(wire.HasSourceTemplate&&string.IsNullOrEmpty(wire.SourceTemplateKey))return false;
            if(!wire.HasSourceTemplate&&!string.IsNullOrEmpty(wire.SourceTemplateKey))return false;
            var decodedCells=DecodeCells(cells);
            ContentKey? source=wire.HasSourceTemplate&&!string.IsNullOrEmpty(wire.SourceTemplateKey)?
                (ContentKey?)ContentKey.Parse(wire.SourceTemplateKey):null;
            blueprint=new IxdeZa.Core.Simulation.AbilityFormulaBlueprint(
                new IxdeZa.Core.Simulation.AbilityFormulaId(wire.FormulaId),authenticatedActor,wire.FormulaRevision,wire.DisplayName,
                decodedCells,source);
            return true;
        }
        catch(ArgumentException){return false;}
        }
    }
}
