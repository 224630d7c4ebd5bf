/*
 * Definitions for formula pieces and their ports, each checked once in its constructor and
 * read-only afterwards. A piece snapshots its ports and prerequisites through
 * ContentRegistryBuilder.CopyToArray and allows at most one port for each direction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Content;

/// <summary>
/// One port of a piece. Direction and value type must be defined enum members, and the two flags
/// are stored as given.
/// </summary>
public sealed class FormulaPortDefinition
{
    public FormulaPortDefinition(
        FormulaDirection direction,
        FormulaValueType valueType,
        bool isInput,
        bool isRequired)
    {
        if (!Enum.IsDefined(typeof(FormulaDirection), direction))
        {
            throw new ArgumentOutOfRangeException(nameof(direction));
        }

        if (!Enum.IsDefined(typeof(FormulaValueType), valueType))
        {
            throw new ArgumentOutOfRangeException(nameof(valueType));
        }

        Direction = direction;
        ValueType = valueType;
        IsInput = isInput;
        IsRequired = isRequired;
    }

    public FormulaDirection Direction { get; }
    public FormulaValueType ValueType { get; }
    public bool IsInput { get; }
    public bool IsRequired { get; }
}

public sealed class AbilityFormulaPieceDefinition
{
    public AbilityFormulaPieceDefinition(
        ContentKey key,
        FormulaPieceCategory category,
        FormulaOpcode opcode,
        IEnumerable<FormulaPortDefinition> ports,
        int parameterMinimum,
        int parameterMaximum,
        IEnumerable<ContentKey> prerequisites,
        ContentKey? effectPayloadKey = null)
    {
        if (!key.IsValid)
        {
            throw new ArgumentException("Formula piece key must be valid.", nameof(key));
        }

        if (!Enum.IsDefined(typeof(FormulaPieceCategory), category))
        {
            throw new ArgumentOutOfRangeException(nameof(category));
        }

        if (!Enum.IsDefined(typeof(FormulaOpcode), opcode))
        {
            throw new ArgumentOutOfRangeException(nameof(opcode));
        }

        // Equal bounds are allowed, so a range of 3 to 3 fixes the parameter at a single value.
        if (parameterMaximum < parameterMinimum)
        {
            throw new ArgumentException("Maximum parameter must be greater than or equal to minimum.", nameof(parameterMaximum));
        }

        Key = key;
        Category = category;
        Opcode = opcode;
        // The optional payload key is stored without any validity check, unlike the piece key and
        // the prerequisites.
        EffectPayloadKey = effectPayloadKey;
        var copiedPorts = ContentRegistryBuilder.CopyToArray(ports);
        // Each port is compared with every later port. Two ports sharing a direction throw no
        // matter what their value types or flags are.
        for (var index = 0; index < copiedPorts.Length; index++)
        {
            var direction = copiedPorts[index].Direction;
            for (var other = index + 1; other < copiedPorts.Length; other++)
            {
                if (copiedPorts[other].Direction == direction)
                {
                    throw new ArgumentException("A formula piece cannot have multiple ports on the same direction.", nameof(ports));
                }
            }
        }

        Ports = Array.AsReadOnly(copiedPorts);
        ParameterMinimum = parameterMinimum;
        ParameterMaximum = parameterMaximum;
        // Prerequisites are checked after they have been stored; a failure still throws out of the
        // constructor, so no piece is returned. Duplicate prerequisites are not refused.
        Prerequisites = Array.AsReadOnly(ContentRegistryBuilder.CopyToArray(prerequisites));
        foreach (var prerequisite in Prerequisites)
        {
            if (!prerequisite.IsValid)
            {
                throw new ArgumentException("Prerequisite keys must be valid.", nameof(prerequisites));
            }
        }
    }

    public ContentKey Key { get; }
    public FormulaPieceCategory Category { get; }
    public FormulaOpcode Opcode { get; }
    public ContentKey? EffectPayloadKey { get; }
    public ReadOnlyCollection<FormulaPortDefinition> Ports { get; }
    public int ParameterMinimum { get; }
    public int ParameterMaximum { get; }
    public ReadOnlyCollection<ContentKey> Prerequisites { get; }
}
