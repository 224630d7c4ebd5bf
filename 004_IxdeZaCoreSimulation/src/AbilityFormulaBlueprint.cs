/*
 * Builds an immutable formula blueprint. Its cells are copied, limited to 24, sorted by coordinate
 * and rejected if two share a coordinate, and its display name is trimmed and limited to 48
 * characters.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Immutable formula definition and exact grid topology. This is not a command
/// invocation and never stores caster identity.
/// </summary>
public sealed class AbilityFormulaBlueprint
{
    public const ushort CurrentSchema = 1;
    public AbilityFormulaBlueprint(AbilityFormulaId id, EntityId owner, uint revision, string displayName,
        IEnumerable<AbilityFormulaCell> cells, ContentKey? sourceTemplateKey = null)
    {
        if (cells is null) throw new ArgumentNullException(nameof(cells));
        Id = id; Owner = owner; Revision = revision;
        DisplayName = ValidateDisplayName(displayName); SourceTemplateKey = sourceTemplateKey;
        var cellArray = AbilityRuntimeState.CopyToArray(cells);
        if (cellArray.Length > 24) throw new ArgumentException("Formula blueprint cannot exceed 24 cells.", nameof(cells));
        // Sorting first puts equal coordinates side by side, so the loop below only has to compare
        // each cell with its neighbour. Cells therefore always come out in coordinate order,
        // whatever order the caller passed.
        if (cellArray.Length > 1) Array.Sort(cellArray, (a, b) => a.Coordinate.CompareTo(b.Coordinate));
        for (int index = 1; index < cellArray.Length; index++)
        {
            if (cellArray[index].Coordinate == cellArray[index - 1].Coordinate)
                throw new ArgumentException($"Formula cells must have unique coordinates. Duplicate found at {cellArray[index].Coordinate}.", nameof(cells));
        }
        Cells = Array.AsReadOnly(cellArray);
    }
    public AbilityFormulaId Id { get; }
    public EntityId Owner { get; }
    public uint Revision { get; }
    public string DisplayName { get; }
    public ContentKey? SourceTemplateKey { get; }
    public IReadOnlyList<AbilityFormulaCell> Cells { get; }
    private static string ValidateDisplayName(string? name)
    {
        // A null name becomes an empty string rather than an error. The length is checked after
        // trimming, so surrounding whitespace does not count toward the 48-character limit.
        if (name is null) return string.Empty;
        string n = name.Trim(); if (n.Length > 48) throw new ArgumentException("Display name cannot exceed 48 characters.", nameof(name)); return n;
    }
}
