/*
 * Builds immutable requests to change a character's progression. The private constructor is
 * reached only through two factories. One allocates a positive amount of points to a valid
 * attribute key. The other asks for a retrain. Both carry the progression revision the caller last
 * saw.
 */
using System;
using IxdeZa.Core.Content;

namespace IxdeZa.UI;

public readonly struct IxdeZaCharacterProgressionAction
{
    private IxdeZaCharacterProgressionAction(
        IxdeZaProgressionActionKind kind,
        uint expectedRevision,
        ContentKey attributeKey,
        int amount)
    {
        Kind = kind;
        ExpectedRevision = expectedRevision;
        AttributeKey = attributeKey;
        Amount = amount;
    }

    public IxdeZaProgressionActionKind Kind { get; }
    public uint ExpectedRevision { get; }
    public ContentKey AttributeKey { get; }
    public int Amount { get; }

    public static IxdeZaCharacterProgressionAction AllocateAttribute(
        uint expectedRevision,
        ContentKey attributeKey,
        int amount)
    {
        if (!attributeKey.IsValid)
            throw new ArgumentException("Attribute key must be valid.", nameof(attributeKey));
        if (amount <= 0)
            throw new ArgumentOutOfRangeException(nameof(amount));
        return new IxdeZaCharacterProgressionAction(
            IxdeZaProgressionActionKind.AllocateAttribute,
            expectedRevision,
            attributeKey,
            amount);
    }

    /// <summary>
    /// Retraining has no target, so AttributeKey is default and Amount is zero; only Kind tells
    /// this action apart from an allocation.
    /// </summary>
    public static IxdeZaCharacterProgressionAction RetrainAttributes(uint expectedRevision) =>
        new(IxdeZaProgressionActionKind.RetrainAttributes, expectedRevision, default, 0);
}
