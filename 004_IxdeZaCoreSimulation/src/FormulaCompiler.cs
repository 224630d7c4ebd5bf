using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Describes one compile problem: its code, the coordinate it refers to, and which port at that
/// coordinate is involved.
/// </summary>
public readonly struct FormulaDiagnostic
{
    public FormulaDiagnostic(FormulaDiagnosticCode code, FormulaCoordinate coordinate, byte portIndex)
    {
        Code = code;
        Coordinate = coordinate;
        PortIndex = portIndex;
    }

    public FormulaDiagnosticCode Code { get; }
    public FormulaCoordinate Coordinate { get; }
    public byte PortIndex { get; }
}

/// <summary>
/// Upper limits for a compiled formula. Values are stored as given, with no range checks. Reach is
/// measured in millimetres.
/// </summary>
public readonly struct FormulaBudget
{
    /// <summary>
    /// The budget of an owner without a formula focus: no pieces at all, so only kernel
    /// (authored) abilities can be used and no player formula compiles.
    /// </summary>
    public static readonly FormulaBudget KernelOnly = default;

    public FormulaBudget(
        ushort maxComplexity,
        byte maxWidth,
        byte maxHeight,
        ushort maxPotency,
        uint maxReachMm)
    {
        MaximumComplexity = maxComplexity;
        MaximumWidth = maxWidth;
        MaximumHeight = maxHeight;
        MaximumPotency = maxPotency;
        MaximumReachMillimeters = maxReachMm;
    }

    public ushort MaximumComplexity { get; }
    public byte MaximumWidth { get; }
    public byte MaximumHeight { get; }
    public ushort MaximumPotency { get; }
    public uint MaximumReachMillimeters { get; }
}

/// <summary>
/// Accepts every opcode and payload. It holds no state, so one shared instance serves all callers.
/// </summary>
public sealed class AllowAllFormulaDomainPolicy : IFormulaDomainPolicy
{
    public static readonly AllowAllFormulaDomainPolicy Instance = new();
    public bool IsAllowed(FormulaOpcode opcode, Kernel.ContentHandle payload) => true;
}

/// <summary>
/// Pack set, progression and domain policy must be non-null. The budget is a struct, so it always
/// has a value.
/// </summary>
public sealed class FormulaCompileContext
{
    public FormulaCompileContext(
        ActiveWorldPackSet packSet,
        ProgressionSnapshot progression,
        FormulaBudget budget,
        IFormulaDomainPolicy domainPolicy)
    {
        PackSet = packSet ?? throw new ArgumentNullException(nameof(packSet));
        Progression = progression ?? throw new ArgumentNullException(nameof(progression));
        Budget = budget;
        DomainPolicy = domainPolicy ?? throw new ArgumentNullException(nameof(domainPolicy));
    }

    public ActiveWorldPackSet PackSet { get; }
    public ProgressionSnapshot Progression { get; }
    public FormulaBudget Budget { get; }
    public IFormulaDomainPolicy DomainPolicy { get; }
}

/// <summary>
/// The input index list is stored as passed, without being wrapped or copied here.
/// </summary>
public readonly struct CompiledFormulaOperation
{
    public CompiledFormulaOperation(
        FormulaOpcode opcode,
        FormulaValueType outputType,
        IReadOnlyList<ushort> inputOperationIndices,
        int literalValue,
        Kernel.ContentHandle payload)
    {
        Opcode = opcode;
        OutputType = outputType;
        InputOperationIndices = inputOperationIndices;
        LiteralValue = literalValue;
        Payload = payload;
    }

    public FormulaOpcode Opcode { get; }
    public FormulaValueType OutputType { get; }
    public IReadOnlyList<ushort> InputOperationIndices { get; }
    public int LiteralValue { get; }
    public Kernel.ContentHandle Payload { get; }
}

/// <summary>
/// A 256-bit hash held as four 64-bit words, with A the most significant.
/// </summary>
public readonly struct FormulaHash : IEquatable<FormulaHash>, IComparable<FormulaHash>
{
    public FormulaHash(ulong a, ulong b, ulong c, ulong d)
    {
        A = a;
        B = b;
        C = c;
        D = d;
    }

    public ulong A { get; }
    public ulong B { get; }
    public ulong C { get; }
    public ulong D { get; }

    public bool Equals(FormulaHash other) =>
        A == other.A && B == other.B && C == other.C && D == other.D;

    public override bool Equals(object? obj) => obj is FormulaHash other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(A, B, C, D);

    /// <summary>
    /// Compares word by word from A to D as unsigned values. This gives the same order as comparing
    /// the 32 big-endian bytes that FromHash256 reads.
    /// </summary>
    public int CompareTo(FormulaHash other)
    {
        int cmpA = A.CompareTo(other.A);
        if (cmpA != 0)
        {
            return cmpA;
        }

        int cmpB = B.CompareTo(other.B);
        if (cmpB != 0)
        {
            return cmpB;
        }

        int cmpC = C.CompareTo(other.C);
        if (cmpC != 0)
        {
            return cmpC;
        }

        return D.CompareTo(other.D);
    }

    public static bool operator ==(FormulaHash left, FormulaHash right) => left.Equals(right);
    public static bool operator !=(FormulaHash left, FormulaHash right) => !left.Equals(right);

    /// <summary>
    /// Needs at least 32 bytes from ToByteArray, or the reader throws. Bytes 01 02 03 04 05 06 07
    /// 08 at the start give A = 0x0102030405060708.
    /// </summary>
    public static FormulaHash FromHash256(Kernel.Hash256 hash)
    {
        byte[] bytes = hash.ToByteArray();
        ulong a = ReadUInt64BigEndian(bytes, 0);
        ulong b = ReadUInt64BigEndian(bytes, 8);
        ulong c = ReadUInt64BigEndian(bytes, 16);
        ulong d = ReadUInt64BigEndian(bytes, 24);
        return new FormulaHash(a, b, c, d);
    }

    public static FormulaHash Compute(byte[] data)
    {
        Kernel.Hash256 sha256 = Kernel.Hash256.Compute(data);
        return FromHash256(sha256);
    }

    /// <summary>
    /// Each step shifts the value left one byte and ORs in the next byte, so the byte at offset
    /// ends up as the most significant. Reading past the array end throws.
    /// </summary>
    private static ulong ReadUInt64BigEndian(byte[] bytes, int offset)
    {
        ulong val = 0;
        for (int i = 0; i < 8; i++)
        {
            val = (val << 8) | bytes[offset + i];
        }
        return val;
    }
}

public readonly struct FormulaMetrics
{
    public FormulaMetrics(
        ushort complexity,
        byte width,
        byte height,
        ushort potency,
        uint reachMm,
        int manaCost,
        uint cooldownTicks)
    {
        Complexity = complexity;
        Width = width;
        Height = height;
        Potency = potency;
        ReachMillimeters = reachMm;
        ManaCost = manaCost;
        CooldownTicks = cooldownTicks;
    }

    public ushort Complexity { get; }
    public byte Width { get; }
    public byte Height { get; }
    public ushort Potency { get; }
    public uint ReachMillimeters { get; }
    public int ManaCost { get; }
    public uint CooldownTicks { get; }
}

/// <summary>
/// A formula may hold at most six operations whose opcode value is 40 or more. The constructor
/// throws instead of building a formula that breaks this rule.
/// </summary>
public sealed class CompiledAbilityFormula
{
    /// <summary>
    /// The exception message repeats this number, so change both together.
    /// </summary>
    private const int MaxActionOperations = 6;
    /// <summary>
    /// Every opcode whose numeric value is at or above this counts toward the action limit. Adding
    /// an opcode of another kind in that range would count it too.
    /// </summary>
    private const int FirstActionOpcode = 40;

    public CompiledAbilityFormula(
        AbilityFormulaId id,
        uint sourceRevision,
        FormulaHash sourceHash,
        FormulaHash compiledHash,
        FormulaMetrics metrics,
        IEnumerable<CompiledFormulaOperation> operations,
        IEnumerable<ResolvedAbilityCostDefinition> costs,
        AbilityTargetingDefinition targeting,
        AbilityCastDefinition cast,
        AbilityCooldownDefinition cooldown)
    {
        Id = id;
        SourceRevision = sourceRevision;
        SourceHash = sourceHash;
        CompiledHash = compiledHash;
        Metrics = metrics;
        Operations = Array.AsReadOnly(AbilityRuntimeState.CopyToArray(operations));
        Costs = Array.AsReadOnly(AbilityRuntimeState.CopyToArray(costs));
        // Targeting, cast and cooldown are required. A null value throws before the action count
        // is checked.
        Targeting = targeting ?? throw new ArgumentNullException(nameof(targeting));
        Cast = cast ?? throw new ArgumentNullException(nameof(cast));
        Cooldown = cooldown ?? throw new ArgumentNullException(nameof(cooldown));

        int actionCount = 0;
        for (int i = 0; i < Operations.Count; i++)
        {
            if (IsActionOrEffect(Operations[i].Opcode))
            {
                actionCount++;
            }
        }

        if (actionCount > MaxActionOperations)
        {
            throw new ArgumentException("Formula cannot exceed 6 action/effect operations.", nameof(operations));
        }
    }

    public AbilityFormulaId Id { get; }
    public uint SourceRevision { get; }
    public FormulaHash SourceHash { get; }
    public FormulaHash CompiledHash { get; }
    public FormulaMetrics Metrics { get; }
    public IReadOnlyList<CompiledFormulaOperation> Operations { get; }
    public IReadOnlyList<ResolvedAbilityCostDefinition> Costs { get; }
    public AbilityTargetingDefinition Targeting { get; }
    public AbilityCastDefinition Cast { get; }
    public AbilityCooldownDefinition Cooldown { get; }

    private static bool IsActionOrEffect(FormulaOpcode opcode) =>
        (int)opcode >= FirstActionOpcode;
}

/// <summary>
/// IsValid needs both a formula and zero diagnostics. A formula that comes with diagnostics is
/// still invalid.
/// </summary>
public sealed class FormulaCompileResult
{
    public FormulaCompileResult(CompiledAbilityFormula? formula, IEnumerable<FormulaDiagnostic> diagnostics)
    {
        Formula = formula;
        Diagnostics = Array.AsReadOnly(AbilityRuntimeState.CopyToArray(diagnostics));
        IsValid = Formula is not null && Diagnostics.Count == 0;
    }

    public bool IsValid { get; }
    public CompiledAbilityFormula? Formula { get; }
    public IReadOnlyList<FormulaDiagnostic> Diagnostics { get; }
}
