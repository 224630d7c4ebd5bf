/*
 * Declares formula editing and loadout messages. The edit, delete and equip commands each carry
 * the revisions the client expects. An equip result returns the owner's full formula snapshot
 * along with its grid and potency limits. A formula's layout is a list of cells placed on a byte
 * grid.
 */
using FishNet.Broadcast;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.FishNet;

public struct IxdeZaFormulaCellWire
{
    /// <summary>
    /// Byte coordinates limit a cell to 0 through 255 on each axis. MaximumWidth and MaximumHeight
    /// in the owner snapshot are bytes as well.
    /// </summary>
    public byte X;
    public byte Y;
    public uint PieceHandle;
    public byte QuarterTurns;
    public int LiteralValue;
}

public struct IxdeZaFormulaDeleteCommandBroadcast : IBroadcast
{
    public ulong RequestId;
    public ulong FormulaId;
    public uint FormulaRevision;
    public uint ExpectedProgressionRevision;
}

public struct IxdeZaFormulaEditCommandBroadcast : IBroadcast
{
    public ulong RequestId;
    public ulong FormulaId;
    public uint ExpectedFormulaRevision;
    public uint ExpectedProgressionRevision;
    public string DisplayName;
    public IxdeZaFormulaCellWire[] Cells;
    /// <summary>
    /// SourceTemplateKey is sent even when HasSourceTemplate is false.
    /// </summary>
    public bool HasSourceTemplate;
    public string SourceTemplateKey;
}

public struct IxdeZaFormulaEquipCommandBroadcast : IBroadcast
{
    public ulong RequestId;
    public ulong FormulaId;
    public uint FormulaRevision;
    public byte Slot;
    public byte PreparationContext;
    public uint ExpectedLoadoutRevision;
    public uint ExpectedProgressionRevision;
}

public struct IxdeZaFormulaEquipResultBroadcast : IBroadcast
{
    public ulong RequestId;
    public byte TransportStatus;
    public bool Success;
    public byte Slot;
    public FormulaAuthorityError Error;
    /// <summary>
    /// This is a broadcast struct nested as a plain field, so the whole owner snapshot travels
    /// inside this result.
    /// </summary>
    public IxdeZaFormulaOwnerSnapshotBroadcast OwnerSnapshot;
}

public struct IxdeZaFormulaOwnerSnapshotBroadcast : IBroadcast
{
    public IxdeZaFormulaSourceSnapshotBroadcast[] Formulas;
    public uint ProgressionRevision;
    public uint LoadoutRevision;
    public ushort MaximumComplexity;
    public byte MaximumWidth;
    public byte MaximumHeight;
    public ushort MaximumPotency;
    public uint MaximumReachMillimeters;
}

public struct IxdeZaFormulaSourceSnapshotBroadcast : IBroadcast
{
    public ulong FormulaId;
    public uint FormulaRevision;
    public string DisplayName;
    public IxdeZaFormulaCellWire[] Cells;
    public bool HasSourceTemplate;
    public string SourceTemplateKey;
}
